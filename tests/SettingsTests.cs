/*
 * Checks the settings classes: ShotSettings and CommonSettings store to a JSON file in the folder
 * they are given, and a new instance on the same folder reads back what an earlier one wrote. It
 * also covers shortcut text parsing and printing, and SettingsBook's window-frame text in both
 * directions.
 */
using EVRARO;

namespace Axi.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// The folder is only named here, not created, so tests can check the first save creating it,
    /// or put a file in its place.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "axi-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void ShotSettingIsReadBackByANewInstance()
    {
        new ShotSettings(_folder).SetShotDelay(5);
        var again = new ShotSettings(_folder);
        Assert.Equal(5, again.ShotDelay);
        // Once a setting has been saved, a later instance no longer reports a first run.
        Assert.False(again.FirstRun);
    }

    [Fact]
    public void DamagedFileGivesDefaults()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "axi.json"), "{ not json");
        // An unreadable settings file falls back to default values.
        Assert.Equal(0, new ShotSettings(_folder).ShotDelay);
    }

    [Fact]
    public void SetterThrowsAndKeepsTheValueWhenTheFolderCannotBeWritten()
    {
        // A file where the folder should be makes every save fail.
        File.WriteAllText(_folder, "a file where the folder should be");
        try
        {
            var shot = new ShotSettings(_folder);
            Assert.ThrowsAny<IOException>(() => shot.SetShotNoSave(true));
            // A failed save leaves the old value in memory.
            Assert.False(shot.ShotNoSave);
        }
        finally { File.Delete(_folder); }
    }

    [Fact]
    public void ChangedShortcutIsSavedAndTheDefaultRemovesIt()
    {
        var common = new CommonSettings(_folder);
        var changes = 0;
        common.Changed += () => changes++;
        common.SetShortcut("shot.capture", "Ctrl+Alt+X");
        Assert.Equal("Ctrl+Alt+X", new CommonSettings(_folder).ShortcutFor("shot.capture"));
        common.SetShortcut("shot.capture", "Ctrl+Shift+A");
        // Setting a shortcut back to its default removes the entry, so no default is stored.
        Assert.Null(common.Prefs.Shortcuts!.GetValueOrDefault("shot.capture"));
        // Both calls raise Changed, one for the change and one for the removal.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void CaptureFolderFollowsTheSaveFolderUntilSet()
    {
        var common = new CommonSettings(_folder);
        common.SetShotDirectory(Path.Combine(_folder, "pictures"));
        // Until its own folder is set, the capture folder reports the save folder.
        Assert.Equal(common.ShotDirectory, common.ShotCaptureDirectory);
        common.SetShotCapture(Path.Combine(_folder, "captures"));
        Assert.Equal(Path.Combine(_folder, "captures"), new CommonSettings(_folder).ShotCaptureDirectory);
    }

    [Theory]
    [InlineData("ctrl+shift+a", "Ctrl+Shift+A")]
    [InlineData("Alt+1", "Alt+1")]
    [InlineData("Ctrl + =", "Ctrl+=")]
    [InlineData("Shift+Del", "Shift+Delete")]
    public void ShortcutKeyParsesAndPrints(string text, string printed)
    {
        Assert.True(ShortcutKey.TryParse(text, out var key));
        // Modifier names are fixed in case, spaces are dropped and Del prints as Delete.
        Assert.Equal(printed, key.ToString());
    }

    [Theory]
    [InlineData("Ctrl+")]
    [InlineData("Hyper+A")]
    public void ShortcutKeyRejectsBadText(string? text) => Assert.False(ShortcutKey.TryParse(text, out _));

    [Fact]
    public void ParseFrameReadsAGoodFrame() =>
        Assert.Equal((10.5, -20, 300, 400), SettingsBook<ShotSettings.State>.ParseFrame(" 10.5, -20,300,400"));

    [Fact]
    public void ParseFrameReadsWhatFrameTextWrote() =>
        Assert.Equal((-1920, 40.5, 800, 600), SettingsBook<ShotSettings.State>.ParseFrame(SettingsBook<ShotSettings.State>.FrameText(-1920, 40.5, 800, 600)));

    [Theory]
    [InlineData("10,20,x,400")]
    [InlineData("10,20,300")]
    [InlineData("10,20,0,400")]
    public void ParseFrameRejectsABadFrame(string text) => Assert.Null(SettingsBook<ShotSettings.State>.ParseFrame(text));
}
