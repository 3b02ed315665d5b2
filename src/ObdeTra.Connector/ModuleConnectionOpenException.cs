/*
 * InvalidOperationException subtype that carries a caller-supplied ErrorKind string alongside the
 * message.
 */
namespace ObdeTra.Connector;

internal sealed class ModuleConnectionOpenException : InvalidOperationException
{
    public ModuleConnectionOpenException(string message, string errorKind)
        : base(message)
    {
        ErrorKind = errorKind;
    }

    internal string ErrorKind { get; }
}
