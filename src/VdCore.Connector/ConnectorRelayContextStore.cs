/*
 * Keeps JSON values in memory by key under one lock, each stored as UTF-8 bytes with a revision
 * counter and reparsed on read. Writes are capped at 2 MiB per value, 32 keys and 8 MiB in total.
 */
using System.Text.Json;

namespace VdCore.Connector;

internal sealed class ConnectorRelayContextStore
{
    private const int MaximumItemBytes = 2 * 1024 * 1024;
    private const int MaximumTotalBytes = 8 * 1024 * 1024;
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private int bytes;

    internal (long Revision, JsonElement? Data) Read(string key)
    {
        lock (gate)
        {
            if (!entries.TryGetValue(key, out var entry))
            {
                return (0, null);
            }
            // The element is cloned so it stays usable after the document is disposed at the end
            // of this block; a missing key gives revision 0 and null data.
            using var document = JsonDocument.Parse(entry.Data);
            return (entry.Revision, document.RootElement.Clone());
        }
    }

    internal long Put(string key, JsonElement value)
    {
        var raw = System.Text.Encoding.UTF8.GetBytes(value.GetRawText());
        if (raw.Length > MaximumItemBytes)
        {
            throw new InvalidDataException(
                "The public session item exceeds 2 MiB.");
        }
        lock (gate)
        {
            entries.TryGetValue(key, out var current);
            // Replacing a key is not counted against the 32-key limit, and its old size is
            // subtracted first: holding 8 MiB including a 1 MiB entry, replacing it with 1.5 MiB
            // gives 8.5 MiB and is refused.
            if (current is null && entries.Count >= 32
                || bytes - (current?.Data.Length ?? 0) + raw.Length
                > MaximumTotalBytes)
            {
                throw new InvalidDataException(
                    "The public session store is full.");
            }
            var revision = (current?.Revision ?? 0) + 1;
            entries[key] = new Entry(raw, revision);
            bytes += raw.Length - (current?.Data.Length ?? 0);
            return revision;
        }
    }

    private sealed record Entry(byte[] Data, long Revision);
}
