/*
 * Each test starts the launcher scene in this process through Launcher, which points HOME at a
 * fresh temporary folder, sends console output to its own log, builds the scene and waits until
 * "Latest: " shows. The test then drives the scene with Click and WaitFor, which run frames, and
 * checks the screen text, the log and the files under Builds. Disposing the Launcher calls
 * Application.Quit and runs one more frame, so every behaviour's object is destroyed before the
 * next test. Tests run one at a time because Player's lists and the HOME variable are shared by
 * the whole process.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary> One test a job of ../shared/JOBS.md, through the scene that example/ builds. </summary>
public class JobTests
{
    /// <summary>
    /// The path is relative to a build folder. NewHome(build) creates only its MacOS directory, so
    /// tests that need the file itself write it.
    /// </summary>
    const string App = "DoctorWho-WorldsApart.app/Contents/MacOS/DoctorWho-WorldsApart";

    [Fact]
    public void Start_MakesTheBuildsFolderAndShowsTheListAndVersion()
    {
        using var launcher = new Launcher();
        // The constructor has already waited for "Latest: ". The image line can come later, so the
        // test waits again and asserts on the screen text that WaitFor returns.
        string screen = launcher.WaitFor("WhatsNewImage: 640x360");
        Assert.True(Directory.Exists(launcher.Builds));
        // The stub starts targetFrameRate at -1, so 60 can only come from the scene setting it.
        Assert.Equal(60, Application.targetFrameRate);
        foreach (string shown in new[] { "[Mainline]", "Latest: 1.2.0", "[Install]", "[Patch Notes]", "V2" })
            Assert.Contains(shown, screen);
    }

    [Fact]
    public void LoadFromDynamo_ListsThisBranchsMacBuildsNewestFirst()
    {
        using var launcher = new Launcher();
        // Three Mac builds are expected, newest first.
        Assert.Equal(new[] { "1.2.0", "1.1.0", "1.0.0" }, launcher.Screen.KnownVersions.Select(v => v.Version));
        Assert.Equal(new[] { 2, 2, 1 }, launcher.Screen.KnownVersions.Select(v => v.LauncherVersion));
    }

    [Fact]
    public void PatchNotes_OneEntryPerListedBuild_TheOldOnesGoneAfterAReload()
    {
        using var launcher = new Launcher();
        launcher.Screen.SetBranch(true);
        // One frame runs Start, Update, the due coroutine steps and the end-of-frame destroys, so
        // note objects queued for destroy are gone before they are counted.
        Player.RunFrame();
        var notes = launcher.Screen.Transform_PathNotesContent.Cast<Transform>().Select(t => t.gameObject.GetComponent<UIPatchNotesContainer>());
        Assert.Equal(new[] { "1.3.0.PTR: Test: Gallifrey district.", "1.2.5.PTR: Test: new Dalek AI." },
            notes.Select(n => n.Text_Title.text + ": " + n.Text_Description.text));
    }

    [Fact]
    public void WhatsNew_ShowsTheNewestBuildsImage_AndLogsAFailedDownload()
    {
        using var launcher = new Launcher();
        launcher.WaitFor("WhatsNewImage: 640x360");
        // Points the newest build's image at a missing file and reloads the news directly. WaitFor
        // also searches the log, where the error line appears.
        launcher.Screen.KnownVersions[0].WhatsNew = Launcher.Cdn + "/missing.png";
        launcher.Screen.UpdateNews();
        launcher.WaitFor("[ERROR]: Failed to download immage");
        Assert.Contains("WhatsNewImage: no image", Program.ScreenText());
    }

    [Fact]
    public void SwitchBranch_ListsThePublicTestRealm_AndRemembersItAtTheNextStart()
    {
        // Both launchers share this home. PlayerPrefs keeps its file under persistentDataPath,
        // which is built from HOME, so the second start reads the branch that the first one
        // stored.
        string home = Launcher.NewHome();
        using (var launcher = new Launcher(home))
        {
            launcher.Click("Branch");
            Assert.Contains("[Public Test Realm]", launcher.Click("Public Test Realm"));
            launcher.WaitFor("Latest: 1.3.0.PTR");
        }
        // The first launcher has been disposed by this point, so only the second scene is running.
        using (var again = new Launcher(home))
            Assert.Contains("[Public Test Realm]", again.WaitFor("Latest: 1.3.0.PTR"));
    }

    [Fact]
    public void Install_UnpacksTheNewestBuild_AndSetsItExecutableOnConfirm()
    {
        using var launcher = new Launcher();
        launcher.Click("Install");
        launcher.WaitFor("Set Game Executable");
        // IsExecutable runs the shell's test -x, which fails until Confirm sets the executable
        // bit.
        Assert.False(Launcher.IsExecutable(launcher.Builds + "1.2.0/" + App));
        Assert.Contains("[Play]", launcher.Click("Confirm"));
        Assert.True(Launcher.IsExecutable(launcher.Builds + "1.2.0/" + App));
        Assert.False(File.Exists(launcher.Builds + "1.2.0.zip"));
    }

    [Fact]
    public void Update_RemovesOlderBuilds_AndUnpacksTheNewest()
    {
        // An older build already on disk is what puts an Update button on the screen instead of
        // Install.
        using var launcher = new Launcher(Launcher.NewHome("1.1.0"));
        launcher.Click("Update");
        launcher.WaitFor("Set Game Executable");
        Assert.False(Directory.Exists(launcher.Builds + "1.1.0"));
        Assert.True(File.Exists(launcher.Builds + "1.2.0/" + App));
    }

    [Fact]
    public void Cancel_StopsTheDownload_AndRemovesThePartialZip()
    {
        // With no body, the server sends 1 MB of a 2 MB response and holds the rest, so the
        // download stays in progress until Release.
        using var server = new TestServer();
        using var launcher = new Launcher();
        Assert.Contains("[Installing...] (disabled)", launcher.HeldDownload(server, "Install"));
        Assert.Contains("Are you sure you wish to cancel installing?", launcher.Click("Cancel"));
        Assert.Contains("[Install]", launcher.Click("Confirm"));
        // The server's answer task waits up to 30 seconds for Release. Releasing it lets the
        // response finish before the test waits for the cancellation line.
        server.Release();
        launcher.WaitFor("Download Cancelled");
        Assert.False(File.Exists(launcher.Builds + "1.2.0.zip"));
    }

    [Fact]
    public void Uninstall_KeepsTheBuildsOnCancel_AndRemovesThemOnConfirm()
    {
        using var launcher = new Launcher(Launcher.NewHome("1.2.0"));
        launcher.Click("Uninstall");
        launcher.Click("Cancel");
        Assert.True(Directory.Exists(launcher.Builds + "1.2.0"));
        launcher.Click("Uninstall");
        Assert.Contains("[Install]", launcher.Click("Confirm"));
        Assert.False(Directory.Exists(launcher.Builds + "1.2.0"));
    }

    [Fact]
    public void Play_ChecksTheExecutable_AndOpensTheBundle()
    {
        using var launcher = new Launcher(Launcher.NewHome("1.2.0"));
        string game = launcher.Builds + "1.2.0/" + App;
        // An empty file without the executable bit makes Play ask to set it executable.
        File.WriteAllText(game, "");
        Assert.Contains("Set Game Executable", launcher.Click("Play"));
        launcher.Click("Cancel");
        Process.Start("chmod", $"+x \"{game}\"").WaitForExit();
        // After chmod, the state is refreshed by hand rather than waiting for the scene to do it.
        launcher.Screen.UpdateGameState();
        string screen = launcher.Click("Play");
        Assert.DoesNotContain("Set Game Executable", screen);
        // Opening the .app bundle needs macOS's open: here the call is reached and fails.
        Assert.Contains("at LauncherGameScreen.LaunchBuild", launcher.Log);
    }

    [Fact]
    public void SlowUpdate_ShowsPlayingWhileTheGameRuns()
    {
        // A copy of sleep under the game's file name runs as a process with that name for 30
        // seconds. The finally block kills it so it cannot outlive the test.
        string game = Path.Combine(Launcher.NewHome(), "DoctorWho-WorldsApart");
        File.Copy("/bin/sleep", game);
        using var launcher = new Launcher();
        using var process = Process.Start(game, "30");
        try
        {
            Assert.Contains("[Mainline] (disabled)", launcher.WaitFor("[Playing...] (disabled)"));
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    [Fact]
    public void Close_CancelsTheDownload_AndQuits()
    {
        using var server = new TestServer();
        using var launcher = new Launcher();
        launcher.HeldDownload(server, "Install");
        launcher.Click("Close");
        // Application.Quit only sets a flag. The frame that Click runs then clears isPlaying and
        // destroys every behaviour's object, which is why the screen object is gone.
        Assert.False(Application.isPlaying);
        Assert.Null(Object.FindObjectOfType<LauncherGameScreen>());
        // The server still holds the second half, so it is released before waiting for the
        // cancellation line.
        server.Release();
        launcher.WaitFor("Download Cancelled");
    }

    [Fact]
    public void Links_OpenTheStoreWikiAndStudioPages()
    {
        using var launcher = new Launcher();
        // Opening a web address needs macOS's open: here each call is reached and fails.
        foreach (string link in new[] { "Store", "Games", "Reality" })
        {
            launcher.Click(link);
            Assert.Contains($"at LauncherNavigationBar.On{link}Pressed", launcher.Log);
        }
    }

    [Fact]
    public void Popup_ShowsTheButtonsOfEachForm_AndCallsBackOnce()
    {
        using var launcher = new Launcher();
        var answers = new List<bool?>();
        Popup_Confirmation.Instance.Setup("Two", "buttons", ok => answers.Add(ok));
        Assert.Contains("[Confirm]\n  [Cancel]", Program.ScreenText());
        Assert.DoesNotContain("[Confirm]", launcher.Click("Confirm"));
        Popup_Confirmation.Instance.Setup("Two", "buttons", ok => answers.Add(ok));
        launcher.Click("Cancel");
        Popup_Confirmation.Instance.Setup("One", "button", () => answers.Add(null));
        Assert.DoesNotContain("[Cancel]", Program.ScreenText());
        launcher.Click("Confirm");
        // Program.Click returns false when no shown button matches, which proves the one-button
        // popup closed after a single callback.
        Assert.False(Program.Click("Confirm"));
        Popup_Confirmation.Instance.Setup("None", "at all");
        string screen = Program.ScreenText();
        Assert.Contains("None", screen);
        Assert.DoesNotContain("[Confirm]", screen);
        // The answers run Confirm true, Cancel false, then the one-button callback's null. The
        // popup with no buttons adds nothing.
        Assert.Equal(new bool?[] { true, false, null }, answers);
    }
}
