/// <summary>
/// Checks that ConnectorInstallationIdentity.Load keeps one identifier in an "installation-id" file
/// inside the given folder. In a new temporary folder the first Load writes a fresh identifier
/// followed by "\n", and a second Load returns an equal value. A file that is already there is left
/// exactly as it was. Among the inputs tried, only 32 lowercase hex digits with a single line
/// ending count as valid. When the folder path runs through an ordinary file, Load returns no
/// identifier and an Issue message instead of throwing.
/// </summary>
public sealed class InstallationIdentityTests
{
    [Fact]
    public void CreatesTheIdentifierOnceAndReadsItBack()
    {
        var folder = Directory.CreateTempSubdirectory("identity-").FullName;
        var created = ConnectorInstallationIdentity.Load(folder);
        Assert.Null(created.Issue);
        Assert.Equal(created, ConnectorInstallationIdentity.Load(folder));
        Assert.Equal(created.InstallationId + "\n", File.ReadAllText(Path.Combine(folder, "installation-id")));
    }

    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef\r\n", true)]
    [InlineData("0123456789ABCDEF0123456789ABCDEF\n", false)]
    [InlineData("0123456789abcdef0123456789abcdef\n\n", false)]
    [InlineData("not-an-installation-identifier-at-all", false)]
    [InlineData("short", false)]
    public void ReadsOnlyAWellFormedIdentifierAndPreservesOthers(string content, bool valid)
    {
        var folder = Directory.CreateTempSubdirectory("identity-").FullName;
        var path = Path.Combine(folder, "installation-id");
        File.WriteAllText(path, content);
        var identity = ConnectorInstallationIdentity.Load(folder);
        Assert.Equal(valid, identity.InstallationId is not null);
        Assert.Equal(valid, identity.Issue is null);
        Assert.Equal(content, File.ReadAllText(path));
    }

    [Fact]
    public void AnUnwritableFolderLeavesTheIdentityUnavailable()
    {
        var file = Path.GetTempFileName();
        var identity = ConnectorInstallationIdentity.Load(Path.Combine(file, "Connector"));
        Assert.Null(identity.InstallationId);
        Assert.Contains("could not be read or preserved", identity.Issue);
    }
}
