namespace ObdeTra.Touch;

internal sealed record PduLoadProbe(bool FileExists, bool Loaded, IReadOnlyList<string> ExportsFound, string Error)
{
    public bool FileExists { get; init; } = FileExists;
    public bool Loaded { get; init; } = Loaded;
    public IReadOnlyList<string> ExportsFound { get; init; } = ExportsFound;
    public string Error { get; init; } = Error;
}
