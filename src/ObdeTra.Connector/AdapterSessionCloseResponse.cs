/*
 * Immutable record reporting an adapter session close: outcome, both call results and error text.
 */
namespace ObdeTra.Connector;

internal sealed record AdapterSessionCloseResponse(
    string AdapterSessionId,
    bool Ok,
    bool AdapterRetained,
    PduApiCallResult ModuleDisconnect,
    PduApiCallResult Destruct,
    string Error);
