/// <summary>
/// Cancels a primitive only when draining its events has not already shown a terminal event.
/// Returns null when no cancel was issued, otherwise the cancel error code.
/// </summary>
internal static class PduPrimitiveCancellation
{
    private const uint NoError = 0;
    private const uint InvalidHandle = 0x00000060;

    internal static uint? CancelIfActive(
        Func<bool> hasDrainedTerminalEvent,
        Action drain,
        Func<uint> cancel,
        Action<uint> reportFailure)
    {
        drain();
        if (hasDrainedTerminalEvent())
        {
            return null;
        }

        uint error = cancel();
        // If a second drain now shows a terminal event, the primitive ended meanwhile, so this
        // error is returned without being reported.
        if (error == InvalidHandle)
        {
            drain();
            if (hasDrainedTerminalEvent())
            {
                return error;
            }
        }

        if (error != NoError)
        {
            reportFailure(error);
        }

        return error;
    }
}
