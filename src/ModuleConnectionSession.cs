/*
 * Serialises hexadecimal diagnostic request exchanges from async callers onto one runner thread
 * that drives a module transport. ExchangeAsync validates a request, admits one caller at a time
 * in strict sequence order, and hands a Command through a one-slot channel. Run pulls each
 * command, calls the supplied exchange delegate and completes the command's result. RequestClose
 * ends the session by completing the channel writer, and Run also ends it on idle timeout, a
 * thrown transport exception or a non-response error, then fails any command still queued.
 * Sessions is a shared registry of instances keyed by id.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

internal sealed class ModuleConnectionSession
{
    /// <summary>
    /// Capacity one is enough because exchangeGate lets only one caller queue and wait at a time,
    /// and Run reads a command before completing it, so a failed TryWrite means the writer was
    /// completed, not that the slot was full.
    /// </summary>
    private readonly Channel<Command> commands = Channel.CreateBounded<Command>(1);
    private readonly SemaphoreSlim exchangeGate = new(1, 1);
    /// <summary>
    /// Set to 1 by RequestClose and never reset.
    /// </summary>
    private int closing;
    /// <summary>
    /// The sequence the next exchange must carry; it advances only after a command is queued, so
    /// rejected requests do not use up a number.
    /// </summary>
    private long nextSequence = 1;
    private readonly bool legacy;
    internal bool IsClosing => Volatile.Read(ref closing) != 0;
    internal bool Submitted { get; set; }
    internal string Id { get; }
    /// <summary>
    /// Completed as soon as Run starts.
    /// </summary>
    internal TaskCompletionSource Opened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// ExchangeAsync refuses new exchanges once this task has completed.
    /// </summary>
    internal TaskCompletionSource<VdcoreSessionExecuteResponse> Closed { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal ModuleConnectionSession(string id, bool legacy = false)
    {
        Id = id;
        this.legacy = legacy;
    }

    internal ConnectorModuleCapabilities Capabilities => ConnectorModuleCapabilities.Current(legacy);

    /// <summary>
    /// Waits for the runner's answer to one request. Cancelling the token closes the whole session
    /// rather than abandoning just this exchange.
    /// </summary>
    internal async Task<ModuleConnectionExchangeResponse> ExchangeAsync(
        ModuleConnectionExchangeRequest request,
        CancellationToken token)
    {
        // Validation runs before taking the gate, so a malformed request fails without waiting
        // behind an exchange in flight.
        var bytes = ValidateRequest(request, legacy);
        await exchangeGate.WaitAsync(token);
        try
        {
            // The token may have been cancelled while this call waited for the gate.
            token.ThrowIfCancellationRequested();
            // Example: after exchanges 1 and 2 succeed, only Sequence 3 is accepted, and a resend
            // of 2 or a jump to 4 throws.
            if (request.Sequence != nextSequence)
            {
                throw new InvalidOperationException(
                    "Exchange sequence is stale, repeated, or out of order.");
            }

            if (Closed.Task.IsCompleted)
            {
                throw new InvalidOperationException("The module connection has closed.");
            }

            var expectedPrefix = request.ExpectedPositivePrefixHex is null
                ? null
                : Convert.FromHexString(request.ExpectedPositivePrefixHex);
            var command = new Command(request.Sequence, bytes, request.TimeoutMs, token, expectedPrefix);
            // The gate keeps the slot empty here, so this fails only when the writer has been
            // completed.
            if (!commands.Writer.TryWrite(command))
            {
                throw new InvalidOperationException("The module connection is closing.");
            }

            nextSequence += 1;
            // If the token is cancelled before Run executes the command, Run cancels this result
            // and ends the session instead of sending the bytes.
            using var registration = token.Register(RequestClose);
            // The gate stays held until the result arrives, so exchanges are serialised from end
            // to end.
            return await command.Result.Task;
        }
        finally
        {
            exchangeGate.Release();
        }
    }

    /// <summary>
    /// Repeated calls are harmless. Completing the writer lets Run read what is already queued and
    /// then see WaitToReadAsync return false.
    /// </summary>
    internal void RequestClose()
    {
        Interlocked.Exchange(ref closing, 1);
        commands.Writer.TryComplete();
    }

    /// <summary>
    /// Adapts a delegate that ignores the expected positive-response prefix.
    /// </summary>
    internal void Run(Func<byte[], int, PduVehicleIdentityReadProbe> exchange)
    {
        Run((bytes, timeout, _) => exchange(bytes, timeout));
    }

    /// <summary>
    /// Blocks the calling thread for the life of the session and performs every exchange on it.
    /// </summary>
    internal void Run(Func<byte[], int, byte[]?, PduVehicleIdentityReadProbe> exchange)
    {
        Opened.TrySetResult();
        try
        {
            while (true)
            {
                // Each wait gets a fresh two-minute timer. If no command arrives in time,
                // WaitToReadAsync throws OperationCanceledException and the catch below ends the
                // session.
                using var idle = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                // False means the writer was completed and nothing is left to read.
                if (!commands.Reader.WaitToReadAsync(idle.Token).AsTask().GetAwaiter().GetResult()) break;
                if (!commands.Reader.TryRead(out var command)) continue;
                // A cancelled caller ends the whole session, not only its own command.
                if (command.Token.IsCancellationRequested)
                {
                    command.Result.TrySetCanceled(command.Token);
                    break;
                }

                try
                {
                    var probe = exchange(command.Bytes, command.TimeoutMs, command.ExpectedPrefix);
                    var error = PduApiSessionProbe.ModuleExchangeError(
                        command.Bytes,
                        probe,
                        legacy,
                        command.ExpectedPrefix);
                    var kind = PduApiSessionProbe.ModuleExchangeErrorKind(
                        probe,
                        error,
                        command.Token.IsCancellationRequested);
                    command.Result.TrySetResult(new ModuleConnectionExchangeResponse(
                        Id,
                        command.Sequence,
                        Convert.ToHexString(command.Bytes),
                        probe.ResponseHex,
                        error,
                        kind));
                    // An error of kind "response" keeps the session open; any other error kind
                    // ends it.
                    if (error is not null && kind != "response")
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A thrown exception reaches the caller as a result of kind "transport" rather
                    // than a faulted task, and it ends the session.
                    command.Result.TrySetResult(new ModuleConnectionExchangeResponse(
                        Id,
                        command.Sequence,
                        Convert.ToHexString(command.Bytes),
                        Array.Empty<string>(),
                        ex.Message,
                        "transport"));
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Two idle minutes are a normal closure; the finally block fails
            // any exchange still queued.
        }
        finally
        {
            // The writer is completed before draining, so no new command can be queued behind the
            // drain.
            RequestClose();
            while (commands.Reader.TryRead(out var command))
                command.Result.TrySetException(new InvalidOperationException(
                    "The module connection closed before this exchange."));
        }
    }

    internal static readonly ConcurrentDictionary<string, ModuleConnectionSession> Sessions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the decoded bytes. Malformed input throws ArgumentException, and a request no rule
    /// admits throws NotSupportedException. Example: "3E00" decodes to 3E 00 and passes as Tester
    /// Present in either mode.
    /// </summary>
    internal static byte[] ValidateRequest(ModuleConnectionExchangeRequest request, bool legacy = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An even hex length from 2 to 8192 characters gives 1 to 4096 bytes, so bytes[0] below
        // always exists.
        if (request.Sequence < 1 ||
            request.TimeoutMs is < 250 or > 30000 ||
            request.RequestHex is null || request.RequestHex.Length < 2 ||
            request.RequestHex.Length > 8192 || request.RequestHex.Length % 2 != 0 ||
            request.RequestHex.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new ArgumentException(
                "An exchange requires a positive sequence, 250–30000 ms timeout, and bounded hexadecimal UDS request.");
        }

        var bytes = Convert.FromHexString(request.RequestHex);
        if (request.ExpectedPositivePrefixHex is not null)
        {
            // Caller postcondition: the supplied request belongs to the generic
            // exact response class. The app receives only the exact publication.
            if (request.ExpectedPositivePrefixHex.Length is < 2 or > 8192 ||
                request.ExpectedPositivePrefixHex.Length % 2 != 0 ||
                request.ExpectedPositivePrefixHex.Any(c => !Uri.IsHexDigit(c)))
            {
                throw new ArgumentException(
                    "The exact positive-response prefix must contain 1 to 4096 hexadecimal bytes.");
            }
            ConnectorModuleExactContract.ValidateRequest(bytes, Convert.FromHexString(request.ExpectedPositivePrefixHex));
            return bytes;
        }
        // Outside legacy mode, a service that the UDS contract handles is checked there and skips
        // the table below.
        if (!legacy && ConnectorModuleUdsContract.Handles(bytes[0])) { ConnectorModuleUdsContract.ValidateRequest(bytes); return bytes; }
        // Example: 22 F1 90 is three bytes, an odd count, so it passes as the service byte plus
        // whole byte pairs, while 22 F1 fails.
        var supported = bytes[0] switch
        {
            // Legacy runtimes had no native ECU layer and retain the exact old admission.
            0x1A or 0x21 when legacy => bytes.Length == 2,
            0x18 when legacy => bytes.Length is >= 2 and <= 5,
            0x22 => bytes.Length >= 3 && bytes.Length % 2 == 1,
            0x19 => bytes.Length >= 2 && bytes[1] is > 0x00 and < 0x80,
            0x14 => bytes.Length is 4 or 5,
            0x2e => bytes.Length >= 4,
            0x31 => bytes.Length >= 4 && bytes[1] is >= 1 and <= 3,
            0x10 => bytes.Length == 2 && (legacy ? bytes[1] is > 0x00 and < 0xff : bytes[1] is >= 0x01 and <= 0x03),
            0x27 => bytes.Length >= 2 && bytes[1] is > 0x00 and < 0x7f,
            // 0x3E is meaningful only as Tester Present.
            0x3E => (bytes is { Length: 2 } && bytes[0] == 0x3E && bytes[1] == 0x00) || (legacy && bytes is { Length: 1 } && bytes[0] == 0x3E),
            _ => false
        };
        if (!supported)
            throw new NotSupportedException(
                "The module connection requires either a supported bootstrap request or an exact native response contract.");
        return bytes;
    }
    private sealed record Command(
        long Sequence,
        byte[] Bytes,
        int TimeoutMs,
        CancellationToken Token,
        byte[]? ExpectedPrefix)
    {
        /// <summary>
        /// Run completes this through Try* calls, so a result already set is never overwritten.
        /// </summary>
        internal TaskCompletionSource<ModuleConnectionExchangeResponse> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
