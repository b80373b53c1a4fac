using MOWrite.Desktop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MOWrite.Desktop.Tests;

public sealed class WorkspaceProfileTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "mowrite-" + Guid.NewGuid().ToString("N"));

    public WorkspaceProfileTests()
    {
        Environment.SetEnvironmentVariable("WENSHU_DATA", _data);
        Environment.SetEnvironmentVariable("MOWRITE_VERIFY_NAV", "1");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WENSHU_DATA", null);
        Environment.SetEnvironmentVariable("MOWRITE_VERIFY_NAV", null);
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
    }

    [Fact]
    public void RemoteTakesOnlyACleanHttpsRoot()
    {
        Assert.Equal(new WorkspaceProfile("remote", "https://write.example.com"), WorkspaceProfile.Remote("https://write.example.com/"));
        foreach (var refused in new[]
        {
            "http://write.example.com", "https://write.example.com/books", "https://write.example.com/?a=1",
            "https://write.example.com/#top", "https://user:secret@write.example.com", " https://write.example.com",
        })
            Assert.Throws<ArgumentException>(() => WorkspaceProfile.Remote(refused));
    }

    [Fact]
    public void SavedRemoteProfileLoadsBack()
    {
        var profile = WorkspaceProfile.Remote("https://write.example.com");
        profile.Save();

        Assert.Equal(Path.Combine(_data, "workspace-profile.json"), WorkspaceProfile.SettingsPath);
        Assert.Equal(profile, WorkspaceProfile.Load());
    }

    [Fact]
    public void LoadRefusesAForeignFileAndLeavesIt()
    {
        Directory.CreateDirectory(_data);
        foreach (var text in new[]
        {
            """{"schema_version":1,"mode":"remote","origin":"https://write.example.com","token":"x"}""",
            """{"schema_version":2,"mode":"local","origin":""}""",
        })
        {
            File.WriteAllText(WorkspaceProfile.SettingsPath, text);
            Assert.Throws<InvalidDataException>(() => WorkspaceProfile.Load());
            Assert.Equal(text, File.ReadAllText(WorkspaceProfile.SettingsPath));
        }
    }
}
