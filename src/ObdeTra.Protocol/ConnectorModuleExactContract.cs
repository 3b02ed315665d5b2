/*
 * Bounds exact module PDUs to 1–4096 bytes. ValidateRequest throws ArgumentException for a request
 * or expected prefix outside that range. ValidatePositiveResponse runs the same checks but returns
 * the message instead of throwing. It then requires the response to be within bounds and to start
 * with the expected prefix, returning null only when all checks pass.
 */
namespace ObdeTra.Protocol;

/// <summary>
/// Bounds exact module request and response PDUs.
/// </summary>
public static class ConnectorModuleExactContract
{
    /// <summary>
    /// The capabilities contract also requires advertised request and response limits to equal this
    /// value.
    /// </summary>
    public const int MaximumPduBytes = 4096;

    /// <summary>
    /// Validates that a module response is an exact, bounded positive response.
    /// </summary>
    public static string? ValidatePositiveResponse(
        ReadOnlySpan<byte> request,
        ReadOnlySpan<byte> response,
        ReadOnlySpan<byte> expectedPositivePrefix)
    {
        try
        {
            ValidateRequest(request, expectedPositivePrefix);
        }
        catch (ArgumentException exception)
        {
            // The exception becomes a returned message, so callers see request faults and response
            // faults through the same string result.
            return exception.Message;
        }
        // For example, prefix [0x62, 0xF1] with response [0x62, 0xF1, 0x90] passes, while a
        // response starting with any other byte returns the message.
        if (response.Length < 1 || response.Length > MaximumPduBytes ||
            !response.StartsWith(expectedPositivePrefix))
            return "The positive response does not match the exact native response prefix and PDU bounds.";
        return null;
    }

    public static void ValidateRequest(
        ReadOnlySpan<byte> request,
        ReadOnlySpan<byte> expectedPositivePrefix)
    {
        if (request.Length < 1 || request.Length > MaximumPduBytes)
            throw new ArgumentException("An exact native operation requires a 1 to 4096 byte request.");
        if (expectedPositivePrefix.Length < 1 ||
            expectedPositivePrefix.Length > MaximumPduBytes)
            throw new ArgumentException("An exact native operation requires a 1 to 4096 byte positive-response prefix.");
    }
}
