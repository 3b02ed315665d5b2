/*
 * Immutable result of a probe: file presence, load success, found exports, error text.
 */
namespace ObdeTra.Touch;

internal sealed record PduLoadProbe(bool FileExists, bool Loaded, IReadOnlyList<string> ExportsFound, string Error);
