using System;
using System.IO;
using Sollenia.SharedUi;
using Xunit;

public class PreferencesTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "sollenia-preferences-" + Guid.NewGuid().ToString("N"));

    public PreferencesTests() { Directory.CreateDirectory(directory); }

    public void Dispose() { Directory.Delete(directory, true); }

    [Fact]
    public void SavedChoicesComeBackAfterARestartAndASecondSaveReplacesTheFile()
    {
        var preferences = new Preferences(directory);
        preferences.Permissions["host.fullscreen"] = true;
        preferences.Permissions["https://portal.example|Camera"] = false;
        Assert.True(preferences.Save());
        preferences.Permissions["host.fullscreen"] = false;
        Assert.True(preferences.Save());

        var reloaded = new Preferences(directory);
        Assert.False(reloaded.Permissions["host.fullscreen"]);
        Assert.False(reloaded.Permissions["https://portal.example|Camera"]);
        Assert.False(File.Exists(Path.Combine(directory, "host-settings.json.tmp")));
    }

    [Theory]
    [InlineData("{\"host.fullscreen\": tru")]
    [InlineData("null")]
    public void AMalformedFileLeavesNoChoices(string content)
    {
        File.WriteAllText(Path.Combine(directory, "host-settings.json"), content);
        Assert.Empty(new Preferences(directory).Permissions);
    }

    [Fact]
    public void SavingIntoAMissingFolderReportsFailure()
    {
        var preferences = new Preferences(Path.Combine(directory, "missing"));
        preferences.Permissions["host.notifications"] = false;
        Assert.False(preferences.Save());
    }
}
