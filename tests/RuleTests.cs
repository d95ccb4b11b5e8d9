/*
 * Checks edge cases against the live version table and the program itself. RuleTests use a
 * DynamoDB client to empty or extend that table, restoring it in finally blocks so later tests see
 * the usual three Mac builds. They also use TestServer addresses to make downloads fail in
 * controlled ways. SelfUpdaterTests start the example program as a child process through
 * LauncherProcess, pass the settings as command-line pairs, type lines to its input and read its
 * printed output.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using UnityEngine;
using Xunit;

/// <summary> The rules, branches and error paths that the jobs rest on. </summary>
public class RuleTests
{
    /// <summary>
    /// The client uses fixed credentials named test and a fixed region.
    /// </summary>
    static AmazonDynamoDBClient Dynamo() => new AmazonDynamoDBClient(new BasicAWSCredentials("test", "test"), RegionEndpoint.EUWest2);

    [Fact]
    public void AnEmptyBranch_ShowsNoneAvailable_NoButtons_AndTheFallbackImage()
    {
        using var dynamo = Dynamo();
        // Collects every PTR item, deletes it by its VersionNumber key and puts each back in
        // finally, so the Public Test Realm branch is empty only during the test.
        var ptr = dynamo.Scan(new ScanRequest(LauncherGameScreen.TableName)).Items.Where(i => i["VersionNumber"].S.EndsWith("PTR")).ToList();
        ptr.ForEach(i => dynamo.DeleteItem(LauncherGameScreen.TableName, new Dictionary<string, AttributeValue> { ["VersionNumber"] = i["VersionNumber"] }));
        try
        {
            using var launcher = new Launcher();
            launcher.Click("Branch");
            launcher.Click("Public Test Realm");
            // 200x100 is the fallback image that the test expects for an empty branch.
            string screen = launcher.WaitFor("WhatsNewImage: 200x100");
            Assert.Contains("Latest: None Available", screen);
            Assert.DoesNotContain("[Install]", screen);
            Assert.DoesNotContain("[Patch Notes]", screen);
        }
        finally
        {
            ptr.ForEach(i => dynamo.PutItem(LauncherGameScreen.TableName, i));
        }
    }

    [Fact]
    public void SlowUpdate_ReloadsTheListEverySixtyChecks()
    {
        using var dynamo = Dynamo();
        using var launcher = new Launcher();
        var item = dynamo.Scan(new ScanRequest(LauncherGameScreen.TableName)).Items.Single(i => i["VersionNumber"].S == "1.2.0");
        item["VersionNumber"] = new AttributeValue("1.2.1");
        // A copy of the 1.2.0 item under 1.2.1 adds a newer build. The finally block deletes it
        // again.
        dynamo.PutItem(LauncherGameScreen.TableName, item);
        try
        {
            // The private iterator is stepped by hand, so any waits it yields are skipped. The
            // test expects 60 MoveNext calls to leave the list unchanged and the 61st to reload
            // it.
            var checks = (IEnumerator)typeof(LauncherGameScreen).GetMethod("InternalSlowUpdate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(launcher.Screen, null);
            for (int i = 0; i < 60; i++)
                checks.MoveNext();
            Assert.Equal("1.2.0", launcher.Screen.KnownVersions[0].Version);
            checks.MoveNext();
            Assert.Equal("1.2.1", launcher.Screen.KnownVersions[0].Version);
        }
        finally
        {
            dynamo.DeleteItem(LauncherGameScreen.TableName, new Dictionary<string, AttributeValue> { ["VersionNumber"] = item["VersionNumber"] });
        }
    }

    [Fact]
    public void Install_UnpacksALauncherVersion1Zip_FromItsTopFolder()
    {
        using var launcher = new Launcher();
        launcher.Click("Branch");
        launcher.Click("Public Test Realm");
        launcher.Click("Install");
        launcher.WaitFor("Set Game Executable");
        // Only the unpacked build folder should remain: no zip and no extra top folder.
        Assert.Equal(new[] { "1.3.0.PTR" }, Directory.GetDirectories(launcher.Builds).Select(Path.GetFileName));
        Assert.True(File.Exists(launcher.Builds + "1.3.0.PTR/DoctorWho-WorldsApart.app/Contents/MacOS/DoctorWho-WorldsApart"));
    }

    [Fact]
    public void AFailedUnreachableOrUnreadableDownload_LeavesNoBuild_AndInstallCanBeTriedAgain()
    {
        using var notAZip = new TestServer(body: "not a zip");
        using var launcher = new Launcher();
        string build = launcher.Screen.KnownVersions[0].MacDownloadPath;
        // The three failures are a 404 from the CDN, a port with no listener, and a 200 response
        // whose body is not a zip archive.
        foreach (var (path, failure) in new[] { (Launcher.Cdn + "/Builds/Mac/missing.zip", "Failed to download build: NotFound"),
            (TestServer.FreeUrl(), "[ERROR]: Failed to download build"), (notAZip.Url, "Failled to unpack archive") })
        {
            launcher.Screen.KnownVersions[0].MacDownloadPath = path;
            launcher.Click("Install");
            launcher.WaitFor(failure);
            launcher.WaitFor("[Install]", eachFrame: launcher.Screen.UpdateGameState); // as the 5-second check does
            Assert.False(Directory.Exists(launcher.Builds + "1.2.0"));
        }
        // Restoring the real path shows that Install still works after the failures.
        launcher.Screen.KnownVersions[0].MacDownloadPath = build;
        launcher.Click("Install");
        launcher.WaitFor("Set Game Executable");
    }

    [Fact]
    public void WhileUpdating_CancelAsksAboutUpdating_AndRefusingKeepsTheDownload()
    {
        using var server = new TestServer();
        using var launcher = new Launcher(Launcher.NewHome("1.1.0"));
        Assert.Contains("[Updating...] (disabled)", launcher.HeldDownload(server, "Update"));
        Assert.Contains("Are you sure you wish to cancel updating?", launcher.Click("Cancel"));
        // The second Cancel answers the question, so the download keeps going and its progress
        // stays on screen.
        Assert.Contains(" MB / 2.0 MB", launcher.Click("Cancel"));
        Assert.Contains("[Updating...] (disabled)", Program.ScreenText());
    }

    [Fact]
    public void Play_WhenTheBundleIsMissing_AsksToSetItExecutable_AndReportsAFailure()
    {
        using var launcher = new Launcher(Launcher.NewHome("1.2.0"));
        // Removing the whole bundle leaves no executable for Play to find.
        Directory.Delete(launcher.Builds + "1.2.0/DoctorWho-WorldsApart.app", true);
        Assert.Contains("Set Game Executable", launcher.Click("Play"));
        launcher.Click("Confirm");
        string screen = launcher.WaitFor("Failed Executable");
        Assert.DoesNotContain("[Cancel]", screen);
    }
}

/// <summary> The update check and the command-line settings, through the program itself. </summary>
public class SelfUpdaterTests
{
    /// <summary>
    /// Each setting becomes a -key "value" pair. extra is appended without a separating space, so
    /// it must supply its own.
    /// </summary>
    static string Arguments(string versionUri, string extra = "") =>
        string.Join(" ", LauncherProcess.Settings(versionUri).Select(a => $"{a.Key} \"{a.Value}\"")) + extra;

    [Fact]
    public void ANewerLauncher_AsksToUpdate_AndConfirmOpensTheDownloadPage_AndJustUpdatedCleansUp()
    {
        // The server answers "9" as the latest launcher version text, which is newer than the "8"
        // the CDN gives in the next test.
        using var server = new TestServer(body: "9");
        using var launcher = new LauncherProcess("-justUpdated " + Arguments(server.Url), folder =>
        {
            // The prepare step runs before the program starts and creates the Updates folder and
            // the updater file in its working folder, so -justUpdated has something to remove.
            Directory.CreateDirectory(Path.Combine(folder, "Updates"));
            File.WriteAllText(Path.Combine(folder, "ApplicationUpdater"), "");
        });
        launcher.WaitFor("Downloaded Latest Version Text: 9");
        launcher.Type("");
        launcher.WaitFor("There is an update to the launcher avaliable.");
        Assert.False(Directory.Exists(Path.Combine(launcher.Folder, "Updates")));
        Assert.False(File.Exists(Path.Combine(launcher.Folder, "ApplicationUpdater")));
        launcher.Type("Confirm");
        // The Application stub prints the address passed to OpenURL, which makes the opened
        // download page visible in the output.
        launcher.WaitFor("OpenURL: https://game.example/download");
        launcher.Close();
    }

    [Fact]
    public void TheSameVersion_AsksNothing_AndWithoutJustUpdatedNothingIsCleanedUp()
    {
        using var launcher = new LauncherProcess(Arguments(Launcher.Cdn + "/Launcher/Mac/RealityLauncher.version"),
            folder => Directory.CreateDirectory(Path.Combine(folder, "Updates")));
        launcher.WaitFor("Downloaded Latest Version Text: 8");
        launcher.Type("");
        launcher.WaitFor("----\n");
        Assert.DoesNotContain("There is an update", launcher.Output);
        // Without -justUpdated the Updates folder must survive.
        Assert.True(Directory.Exists(Path.Combine(launcher.Folder, "Updates")));
        launcher.Close();
    }

    [Fact]
    public void AFailedFetch_IsLogged()
    {
        // A 404 with an empty body makes the version fetch fail.
        using var server = new TestServer(404, "");
        using var launcher = new LauncherProcess(Arguments(server.Url));
        launcher.WaitFor("HTTP/1.1 404 Not Found");
        launcher.WaitFor("[ERROR]: Failed to get version information");
        launcher.Close();
    }
}
