/*
 * Checks UDS requests and their positive responses for a fixed set of eight service IDs, throwing
 * or returning a message when a layout is wrong. ValidateRequest gates on length and Handles, then
 * applies per-service byte rules. The prefix overload adds checks that an expected response starts
 * with SID+0x40 and repeats the echoed bytes. ValidatePositiveResponse runs the request check
 * again and returns null on success. AddressSize, MemoryWrite and DownloadMaximum decode
 * nibble-sized length fields into big-endian values.
 */
namespace ObdeTra.Protocol
{
public static class ConnectorModuleUdsContract
{
    const byte EcuReset = 0x11;
    const byte ReadMemoryByAddress = 0x23;
    const byte CommunicationControl = 0x28;
    const byte RequestDownload = 0x34;
    const byte TransferData = 0x36;
    const byte RequestTransferExit = 0x37;
    const byte WriteMemoryByAddress = 0x3D;
    const byte ControlDtcSetting = 0x85;
    const int MaximumUdsLength = 4096;

    /// <summary>
    /// Each access allocates a new array wrapper holding the same eight IDs that Handles accepts.
    /// </summary>
    public static IReadOnlyList<byte> Services => Array.AsReadOnly(new byte[] { EcuReset, ReadMemoryByAddress, CommunicationControl, RequestDownload, TransferData, RequestTransferExit, WriteMemoryByAddress, ControlDtcSetting });
    public static bool Handles(byte service) => service is EcuReset or ReadMemoryByAddress or CommunicationControl or RequestDownload or TransferData or RequestTransferExit or WriteMemoryByAddress or ControlDtcSetting;
    public static void ValidateRequest(ReadOnlySpan<byte> bytes)
    {
        // The short-circuit order keeps bytes[0] from being read on an empty span.
        if (bytes.IsEmpty || bytes.Length > MaximumUdsLength || !Handles(bytes[0])) throw new ArgumentException("Unsupported bounded UDS service contract.");
        // Example: 23 12 10 00 10 gives ALFID 0x12, a 2-byte address 0x1000 and a 1-byte size 16,
        // so the total length is 5. Read sizes are capped at 4095 so that size+1 response bytes
        // stay within the 4096 limit.
        var ok = bytes[0] switch
        {
            EcuReset => bytes.Length == 2 && bytes[1] is >= 1 and <= 5,
            CommunicationControl => bytes.Length == 3 && bytes[1] <= 3 && (bytes[2] & 0x0F) is >= 1 and <= 3,
            ControlDtcSetting => bytes.Length == 2 && bytes[1] is >= 1 and <= 2,
            ReadMemoryByAddress => AddressSize(bytes, 2, out _, out var size) && size <= 4095,
            WriteMemoryByAddress => MemoryWrite(bytes),
            RequestDownload => AddressSize(bytes, 3, out _, out _),
            TransferData => bytes.Length >= 3,
            RequestTransferExit => true,
            _ => false
        };
        if (!ok) throw new ArgumentException("Malformed UDS request: check service layout, ALFID field widths/nonzero size and the 4096-byte PDU limit.");
    }
    public static void ValidateRequest(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> expectedPrefix)
    {
        ValidateRequest(bytes);
        // An empty prefix means there is nothing further to compare.
        if (expectedPrefix.IsEmpty) return;
        // Each of these services passed ValidateRequest with at least 2 bytes, so bytes[1] exists.
        // The prefix must repeat that byte as its second byte.
        var echoedSubfunction = bytes[0] is EcuReset or CommunicationControl or TransferData or ControlDtcSetting;
        if (expectedPrefix.Length > 64 || expectedPrefix[0] != bytes[0] + 0x40 || (echoedSubfunction && (expectedPrefix.Length < 2 || expectedPrefix[1] != bytes[1]))) throw new ArgumentException("The expected response prefix contradicts this built-in UDS request's SID or echoed subfunction/block counter.");
        // A write prefix may echo at most SID, ALFID, address and size. Each byte after the SID
        // must match the request byte at the same index.
        if (bytes[0] == WriteMemoryByAddress && (expectedPrefix.Length > 2 + (bytes[1] & 0x0F) + (bytes[1] >> 4) || !expectedPrefix[1..].SequenceEqual(bytes.Slice(1, expectedPrefix.Length - 1)))) throw new ArgumentException("The expected memory-write response contradicts its exact ALFID/address/size echo.");
    }
    public static string? ValidatePositiveResponse(ReadOnlySpan<byte> request, ReadOnlySpan<byte> response)
    {
        try { ValidateRequest(request); }
        catch (ArgumentException exception) { return exception.Message; }
        // Byte 0 of a positive response is the request SID plus 0x40, for example 0x11 becomes
        // 0x51.
        if (response.IsEmpty || response.Length > MaximumUdsLength || response[0] != request[0] + 0x40) return "The positive response violates the bounded UDS response contract.";
        var ok = request[0] switch
        {
            EcuReset => response.Length == (request[1] == 4 ? 3 : 2) && response[1] == request[1],
            CommunicationControl or ControlDtcSetting => response.Length == 2 && response[1] == request[1],
            TransferData => response.Length == 2 && response[1] == request[1],
            ReadMemoryByAddress => AddressSize(request, 2, out _, out var size) && response.Length == (long)(size + 1UL),
            WriteMemoryByAddress => response.Length == 2 + (request[1] & 0x0F) + (request[1] >> 4) && response[1..].SequenceEqual(request.Slice(1, response.Length - 1)),
            RequestDownload => DownloadMaximum(response),
            RequestTransferExit => true,
            _ => false
        };
        return ok ? null : "The positive response has an invalid UDS length, size negotiation or echoed subfunction/block counter.";
    }
    /// <summary>
    /// header is the index just past the ALFID byte. Outputs are zeroed first, so every early
    /// return leaves them at 0.
    /// </summary>
    static bool AddressSize(ReadOnlySpan<byte> request, int header, out ulong address, out ulong size)
    {
        address = size = 0;
        if (request.Length < header) return false;
        var sizes = request[header - 1];
        int addressLength = sizes & 0x0F, sizeLength = sizes >> 4;
        // Each field is 1 to 8 bytes, so it fits in a ulong. The exact-length test rejects
        // trailing bytes.
        if (addressLength is < 1 or > 8 || sizeLength is < 1 or > 8 || request.Length != header + addressLength + sizeLength) return false;
        foreach (var b in request.Slice(header, addressLength)) address = address << 8 | b;
        foreach (var b in request.Slice(header + addressLength, sizeLength)) size = size << 8 | b;
        // A zero size counts as malformed.
        return size != 0;
    }
    static bool MemoryWrite(ReadOnlySpan<byte> request)
    {
        if (request.Length < 2) return false;
        // Example: 3D 11 20 02 AA BB gives a header of 4, address 0x20 and size 2, which matches
        // its two data bytes.
        var header = 2 + (request[1] & 0x0F) + (request[1] >> 4);
        // This requires at least one data byte and rejects an address+size-1 that would pass
        // ulong.MaxValue.
        return header < request.Length && AddressSize(request[..header], 2, out var address, out var size) && size == (ulong)(request.Length - header) && address <= ulong.MaxValue - (size - 1);
    }
    static bool DownloadMaximum(ReadOnlySpan<byte> response)
    {
        // The low nibble of byte 1 must be zero, and the high nibble gives the width of the
        // maximum field.
        if (response.Length < 3 || (response[1] & 0x0F) != 0) return false;
        int length = response[1] >> 4;
        if (length is < 1 or > 8 || response.Length != length + 2) return false;
        ulong maximum = 0;
        foreach (var b in response[2..]) maximum = maximum << 8 | b;
        // The minimum of 3 matches the 3-byte floor that ValidateRequest enforces for
        // TransferData.
        return maximum >= 3;
    }
}
}
