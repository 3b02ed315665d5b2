/*
 * Declares the managed side of a native PDU interface: structs whose field order follows native
 * layouts, Cdecl delegates for the native entry points, and two mutable classes that track one
 * logical link and one started communication primitive. Every delegate returns a uint status code,
 * takes handles as uint and native memory as nint, and hands results back through out parameters.
 * SharedModuleLink records the outcome of each link stage, from create through connect, start,
 * cancel, disconnect and destroy, and can point at the primitive currently pending.
 * SharedPrimitive keeps that primitive's request, timeout, elapsed time, events and response
 * count. Nothing here calls native code; these types only fix shapes and hold state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

internal static partial class PduApiSessionProbe
{
    /// <summary>
    /// Positional record struct, so its fields follow parameter order and that order must match the
    /// native layout. MaskData, PatternData and UniqueRespIds hold native addresses, not managed
    /// arrays, so whatever they point at must stay allocated while native code reads it.
    /// </summary>
    private readonly record struct PduExpectedResponseDataNative(
        uint ResponseType,
        uint AcceptanceId,
        uint NumMaskPatternBytes,
        nint MaskData,
        nint PatternData,
        uint NumUniqueRespIds,
        nint UniqueRespIds);

    /// <summary>
    /// TxFlag is embedded by value, not by pointer, so its size sets the offsets of
    /// NumPossibleExpectedResponses and ExpectedResponseArray. ExpectedResponseArray is a raw
    /// native address.
    /// </summary>
    private readonly record struct PduCopControlDataNative(
        uint Time,
        int NumSendCycles,
        int NumReceiveCycles,
        uint TempParamUpdate,
        PduFlagDataNative TxFlag,
        uint NumPossibleExpectedResponses,
        nint ExpectedResponseArray);

    /// <summary>
    /// The only struct here with a constructor, so managed code can fill it. The other native
    /// structs have only readonly fields and no constructor, so they get values only by being read
    /// from memory.
    /// </summary>
    private readonly struct PduDataItemNative
    {
        public readonly uint ItemType;
        public readonly nint Data;

        public PduDataItemNative(uint itemType, nint data)
        {
            ItemType = itemType;
            Data = data;
        }
    }

    /// <summary>
    /// Mutable per-link state. Its fields are set from outside after construction as the link moves
    /// through its stages.
    /// </summary>
    private sealed class SharedModuleLink
    {
        public SharedModuleLink(ModuleConnectionSession session, ModuleConnectionOpenRequest request)
        {
            Session = session;
            Request = request;
            // The profile is resolved in the constructor, so an unsupported transport fails before
            // any link state exists. It throws ModuleConnectionOpenException with kind
            // route-unavailable.
            Profile = ResolveProfile(request);
            // The default error kind is transport. The field is mutable, so later stages can
            // replace it.
            ErrorKind = "transport";
            Started = DateTimeOffset.Now;
            StartEvents = Array.Empty<PduEventProbe>();
            Parameters = Array.Empty<PduComParamSetProbe>();
        }

        internal ModuleConnectionSession Session { get; }
        internal ModuleConnectionOpenRequest Request { get; }
        internal PduTransportProfile Profile { get; }
        /// <summary>
        /// Template and Resource stay null until assigned. Because Resource is nullable, an unset
        /// id can be told apart from id zero.
        /// </summary>
        internal MdfResourceTemplate? Template;
        internal uint? Resource;
        internal string? ErrorKind;
        /// <summary>
        /// Handle and the three flags start at 0 and false. Only code outside this constructor sets
        /// them.
        /// </summary>
        internal uint Handle;
        internal bool Created;
        internal bool Connected;
        internal bool Cleaned;
        internal DateTimeOffset Started { get; }
        /// <summary>
        /// There is one nullable result per native call. Null means that stage's result has not
        /// been recorded.
        /// </summary>
        internal PduApiCallResult? Create;
        internal PduApiCallResult? Connect;
        internal PduApiCallResult? Start;
        internal uint? StartHandle;
        internal IReadOnlyList<PduEventProbe> StartEvents;
        internal IReadOnlyList<PduComParamSetProbe> Parameters;
        internal PduUniqueRespTableProbe? ResponseTable;
        internal PduApiCallResult? CancelStart;
        internal PduApiCallResult? Disconnect;
        internal PduApiCallResult? Destroy;
        /// <summary>
        /// The primitive currently in flight on this link, or null.
        /// </summary>
        internal SharedPrimitive? Pending;
        internal string? Error;

        /// <summary>
        /// Returns the profile when TryResolve succeeds, with the null-forgiving operator on its
        /// out value. Otherwise it throws, using "Unsupported transport." when TryResolve gives no
        /// error text.
        /// </summary>
        private static PduTransportProfile ResolveProfile(ModuleConnectionOpenRequest request) =>
            PduApiTransportProfiles.TryResolve(request.Transport, out PduTransportProfile? profile, out string? error)
                ? profile!
                : throw new ModuleConnectionOpenException(error ?? "Unsupported transport.", "route-unavailable");
    }

    /// <summary>
    /// Holds the state of one started primitive. Its identity, request and timeout are fixed at
    /// construction, while Events, ResponseCount and Error can change afterwards.
    /// </summary>
    private sealed class SharedPrimitive
    {
        public SharedPrimitive(
            uint handle,
            PduApiCallResult start,
            byte[] request,
            int timeout,
            TaskCompletionSource<PduVehicleIdentityReadProbe>? result = null)
        {
            Handle = handle;
            Start = start;
            Request = request;
            Timeout = timeout;
            // Result is optional. When it is null, no awaiting task is tied to this primitive.
            Result = result;
            // The stopwatch starts here, so Clock.Elapsed counts from when this object is built,
            // not from the native start call.
            Clock = Stopwatch.StartNew();
            Events = new();
        }

        internal uint Handle { get; }
        internal PduApiCallResult Start { get; }
        internal byte[] Request { get; }
        internal int Timeout { get; }
        internal TaskCompletionSource<PduVehicleIdentityReadProbe>? Result { get; }
        internal Stopwatch Clock { get; }
        internal List<PduEventProbe> Events { get; }
        internal int ResponseCount;
        internal string? Error;
    }

    /// <summary>
    /// Every delegate in this file uses Cdecl, so marshalling matches the native caller-cleans
    /// convention. A mismatched convention corrupts the stack on 32-bit hosts.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduCancelComPrimitiveDelegate(uint moduleHandle, uint logicalLinkHandle, uint comPrimitiveHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduConnectDelegate(uint moduleHandle, uint logicalLinkHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduConstructDelegate(nint optionString, nint apiTag);

    /// <summary>
    /// The new link handle comes back through the out parameter. The return value is left for the
    /// status code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduCreateComLogicalLinkDelegate(
        uint moduleHandle,
        nint resourceData,
        uint resourceId,
        nint logicalLinkTag,
        out uint logicalLinkHandle,
        nint createFlagData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduDestroyComLogicalLinkDelegate(uint moduleHandle, uint logicalLinkHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduDestroyItemDelegate(nint item);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduDestructDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduDisconnectDelegate(uint moduleHandle, uint logicalLinkHandle);

    private readonly struct PduEcuUniqueRespDataNative
    {
        public readonly uint UniqueRespIdentifier;
        public readonly uint NumParamItems;
        public readonly nint Params;
    }

    private readonly struct PduErrorDataNative
    {
        public readonly uint ErrorCodeId;
        public readonly uint ExtraErrorInfoId;
    }

    /// <summary>
    /// Timestamp is a plain uint and ComPrimitiveTag a raw address. Both are taken from native
    /// memory as they are.
    /// </summary>
    private readonly struct PduEventItemNative
    {
        public readonly uint ItemType;
        public readonly uint ComPrimitiveHandle;
        public readonly nint ComPrimitiveTag;
        public readonly uint Timestamp;
        public readonly nint Data;
    }

    private readonly struct PduExtraInfoNative
    {
        public readonly uint NumHeaderBytes;
        public readonly uint NumFooterBytes;
        public readonly nint HeaderBytes;
        public readonly nint FooterBytes;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduGetComParamDelegate(uint moduleHandle, uint logicalLinkHandle, uint paramId, out nint paramItem);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduGetEventItemDelegate(uint moduleHandle, uint logicalLinkHandle, out nint eventItem);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduGetModuleIdsDelegate(out nint moduleIdList);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduGetResourceIdsDelegate(uint moduleHandle, nint resourceIdData, out nint resourceIdList);

    /// <summary>
    /// Status, timestamp and extra info all come back through out parameters, leaving the return
    /// value for the call's own status code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduGetStatusDelegate(
        uint moduleHandle,
        uint logicalLinkHandle,
        uint comPrimitiveHandle,
        out uint statusCode,
        out uint timestamp,
        out uint extraInfo);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduGetUniqueRespIdTableDelegate(uint moduleHandle, uint logicalLinkHandle, out nint uniqueRespIdTable);

    private readonly struct PduInfoDataNative
    {
        public readonly uint InfoCode;
        public readonly uint ExtraInfoData;
    }

    /// <summary>
    /// Input goes in as a native address and output comes back as another, so both directions deal
    /// only in raw pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduIoCtlDelegate(
        uint moduleHandle,
        uint logicalLinkHandle,
        uint ioCtlCommandId,
        nint inputData,
        out nint outputData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduModuleConnectDelegate(uint moduleHandle);

    private readonly struct PduModuleDataNative
    {
        public readonly uint ModuleTypeId;
        public readonly uint ModuleHandle;
        public readonly nint VendorModuleName;
        public readonly nint VendorAdditionalInfo;
        public readonly uint ModuleStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduModuleDisconnectDelegate(uint moduleHandle);

    private readonly struct PduModuleItemNative
    {
        public readonly uint ItemType;
        public readonly uint NumEntries;
        public readonly nint ModuleData;
    }

    /// <summary>
    /// ComParamData is a raw native address. Nothing in this struct says how large its target is.
    /// </summary>
    private readonly struct PduParamItemNative
    {
        public readonly uint ItemType;
        public readonly uint ComParamId;
        public readonly uint ComParamDataType;
        public readonly uint ComParamClass;
        public readonly nint ComParamData;
    }

    private readonly struct PduResourceIdItemDataNative
    {
        public readonly uint ModuleHandle;
        public readonly uint NumIds;
        public readonly nint ResourceIdArray;
    }

    private readonly struct PduResourceIdItemNative
    {
        public readonly uint ItemType;
        public readonly uint NumModules;
        public readonly nint ResourceIdDataArray;
    }

    /// <summary>
    /// RxFlag and TimestampFlags are embedded by value, so their size sets the offsets of every
    /// field declared after them.
    /// </summary>
    private readonly struct PduResultDataNative
    {
        public readonly PduFlagDataNative RxFlag;
        public readonly uint UniqueRespIdentifier;
        public readonly uint AcceptanceId;
        public readonly PduFlagDataNative TimestampFlags;
        public readonly uint TxMsgDoneTimestamp;
        public readonly uint StartMsgTimestamp;
        public readonly nint ExtraInfo;
        public readonly uint NumDataBytes;
        public readonly nint DataBytes;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduSetComParamDelegate(uint moduleHandle, uint logicalLinkHandle, nint paramItem);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduSetUniqueRespIdTableDelegate(uint moduleHandle, uint logicalLinkHandle, nint uniqueRespIdTable);

    /// <summary>
    /// Request data is passed as a byte count plus a native address, and control data as another
    /// address. The new primitive handle comes back through the out parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint PduStartComPrimitiveDelegate(
        uint moduleHandle,
        uint logicalLinkHandle,
        uint comPrimitiveType,
        uint comPrimitiveDataSize,
        nint comPrimitiveData,
        nint comPrimitiveControlData,
        nint comPrimitiveTag,
        out uint comPrimitiveHandle);

    private readonly struct PduUniqueRespIdTableItemNative
    {
        public readonly uint ItemType;
        public readonly uint NumEntries;
        public readonly nint UniqueData;
    }
}
