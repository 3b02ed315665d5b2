/*
 * Keeps one random per-user identifier in a file under the local application data folder. The file
 * is created on first use and read back on every later call. A new value is written to a uniquely
 * named temporary file, flushed through to disk, then moved into place without overwriting.
 * Concurrent starters therefore settle on whichever file landed first, and readers never see a
 * partial write. The result carries either the identifier or an issue message. Expected I/O
 * failures give the "unavailable" message, and a malformed existing file gives the "invalid"
 * message and is left as it is.
 */
using System.Text;

/// <summary>
/// Random non-secret Connector installation identifier.
/// </summary>
internal sealed record ConnectorInstallationIdentity(
    string? InstallationId,
    string? Issue)
{
    private const int MaximumFileBytes = 128;
    /// <summary>
    /// No byte-order mark is written, and invalid bytes throw DecoderFallbackException, which Read
    /// turns into an invalid result.
    /// </summary>
    private static readonly UTF8Encoding TextEncoding = new(false, true);

    internal static ConnectorInstallationIdentity LoadDefault()
    {
        var root = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrWhiteSpace(root)
            ? Unavailable()
            : Load(Path.Combine(root, "ObdeTra", "Connector"));
    }
    internal static ConnectorInstallationIdentity Load(string directory)
    {
        string? temporaryPath = null;
        try
        {
            var fullDirectory = Path.GetFullPath(directory);
            var path = Path.Combine(fullDirectory, "installation-id");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (File.Exists(path))
            {
                return Read(path);
            }
            var identifier = Guid.NewGuid().ToString("N");
            // A fresh suffix per attempt lets CreateNew fail only on a real clash and not on
            // another process's temporary file.
            temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                // Thirty-two hex characters plus a newline make 33 bytes, inside the 32 to 128
                // byte range that Read accepts.
                stream.Write(TextEncoding.GetBytes($"{identifier}\n"));
                stream.Flush(true);
            }
            try
            {
                // If this move fails and the target still does not exist, the IOException reaches
                // the outer catch and yields an unavailable result.
                File.Move(temporaryPath, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                // A concurrent local Connector installed an identifier first.
            }
            // A freshly written identifier is read back as well, so both paths go through the same
            // validation.
            return Read(path);
        }
        catch (Exception error) when (
            error is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException or
            System.Security.SecurityException)
        {
            return Unavailable();
        }
        finally
        {
            // After a successful move the temporary name no longer exists, and deleting it has no
            // effect.
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); }
                catch (Exception error) when (
                    error is IOException or
                    UnauthorizedAccessException or
                    System.Security.SecurityException)
                {
                }
            }
        }
    }
    static ConnectorInstallationIdentity Read(string path)
    {
        // A link or other reparse point is refused without being followed.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            return Invalid();
        }
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        if (stream.Length is < 32 or > MaximumFileBytes)
        {
            return Invalid();
        }
        using var reader = new StreamReader(
            stream,
            TextEncoding,
            detectEncodingFromByteOrderMarks: false);
        string content;
        try
        {
            // The buffer is one character larger than the cap, and Peek checks for leftover input,
            // so oversized content is caught and not truncated.
            var buffer = new char[MaximumFileBytes + 1];
            var length = reader.ReadBlock(buffer, 0, buffer.Length);
            if (length > MaximumFileBytes || reader.Peek() >= 0)
            {
                return Invalid();
            }
            content = new string(buffer, 0, length);
        }
        catch (DecoderFallbackException)
        {
            return Invalid();
        }
        // Only one trailing line ending is removed, whether CRLF or LF.
        if (content.EndsWith("\r\n", StringComparison.Ordinal))
        {
            content = content[..^2];
        }
        else if (content.EndsWith('\n'))
        {
            content = content[..^1];
        }
        // Requiring content to equal the lowercase "N" form refuses uppercase hex or other
        // spellings that TryParseExact would otherwise accept.
        return content.Length == 32 &&
            Guid.TryParseExact(content, "N", out var guid) &&
            content == guid.ToString("N")
            ? new ConnectorInstallationIdentity(content, null)
            : Invalid();
    }

    static ConnectorInstallationIdentity Invalid() =>
        new(null, "The anonymous installation identifier is invalid. " +
            "Existing identity data was preserved.");
    static ConnectorInstallationIdentity Unavailable() =>
        new(null, "The anonymous installation identifier could not be " +
            "read or preserved.");
}
