using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using NORRIFEN.Util;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

/// <summary>
/// At startup, checks a remote version number and, if it is newer than this build, offers the user
/// a download page.
/// </summary>
public class SelfUpdater : Singleton<SelfUpdater> {
    
    // This only needs to be updated for emergencies and building new self updaters.
    private const int CurrentVersion = 8;
    
    private static string ApplicationUpdaterPath = $"ApplicationUpdater";
    private static string UpdateZipPath = $"Updates/Latest.zip";

    private static string ApplicationUpdaterDownloadURI = $"https://cdn.launcher.example/Launcher/Updater/Mac/ApplicationUpdater";
    /// <summary>
    /// Can be overridden with -versionURI on the command line.
    /// </summary>
    private static string VersionDownloadURI = CommandLineArgs.GetArg("-versionURI", $"https://cdn.launcher.example/Launcher/Mac/RealityLauncher.version");
    private static string LauncherDownloadURI = $"https://cdn.launcher.example/Launcher/Mac/RealityLauncher.zip";
    
    private string VersionText = "";

    /// <summary>
    /// Stays 0 when the download fails or the text is not an integer, so no prompt appears in
    /// either case.
    /// </summary>
    private int LatestVersion = 0;

    private void Awake() {
        OnAwake(this);
    }

    private IEnumerator Start() {
        yield return new WaitForSeconds(1.0f);

        // Clean up if this launcher was just updated
        if (CommandLineArgs.TryGetArg("-justUpdated", "false", out var result)) {
            if (bool.TryParse(result, out var justUpdated)) {
                Directory.Delete("Updates", true);
                File.Delete(ApplicationUpdaterPath);
            }
        }
        
        yield return Internal_DownloadVersionText();
        
        if (string.IsNullOrEmpty(VersionText)) {
            Debug.Log("[ERROR]: Failed to get version information");
            yield break;
        }

        // Only a strictly greater number prompts. Equal or lower versions do nothing.
        if (LatestVersion > CurrentVersion) {
            bool gotReply = false;
            bool acceptedUpdate = false;
            
            Debug.Log("Update!");
            Popup_Confirmation.Instance.Setup("Update", "There is an update to the launcher avaliable. Would you like to update now?",(accepted) => {
                gotReply = true;
                acceptedUpdate = accepted;
            });

            // Checked every frame until the popup callback sets gotReply. With no reply, the
            // coroutine never continues.
            yield return new WaitUntil(() => gotReply);

            if (!acceptedUpdate) {
                // User refused update
                yield break;
            }
            
            // Accepting opens the download page in the browser rather than replacing files in
            // place.
            Application.OpenURL("https://game.example/download");
            
            yield break;
        }
    }

    IEnumerator Internal_DownloadVersionText() {
        Debug.Log($"[INFO]: Downloading Application Updater");
        Stopwatch sw = Stopwatch.StartNew();
        
        using (UnityWebRequest www = UnityWebRequest.Get(VersionDownloadURI)) {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success) {
                // Cleared so Start sees an empty string and stops before comparing versions.
                VersionText = "";
                Debug.Log(www.error);
                yield break;
            }

            VersionText = www.downloadHandler.text;

            // Int32.TryParse accepts surrounding whitespace, so a trailing newline still parses.
            // Any other text leaves LatestVersion unchanged.
            LatestVersion = Int32.TryParse(VersionText, out int result) ? result : LatestVersion;
        }
        
        Debug.Log($"[INFO]: Downloaded Latest Version Text: {VersionText} | {LatestVersion} | {sw.Elapsed.TotalSeconds:0.00}s");
    }
    
      IEnumerator Internal_DownloadUpdater() {
        Debug.Log($"[INFO]: Downloading Application Updater");
        Stopwatch sw = Stopwatch.StartNew();

        using (UnityWebRequest www = UnityWebRequest.Get(ApplicationUpdaterDownloadURI)) {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success) {
                Debug.Log(www.error);
                yield break;
            }

            // Written relative to the working directory, the same relative path Start deletes
            // after an update.
            File.WriteAllBytes(ApplicationUpdaterPath, www.downloadHandler.data);
        }
        
        Debug.Log($"[INFO]: Downloaded Application Updater: {sw.Elapsed.TotalSeconds:0.00}s");
    }
    
    IEnumerator Internal_DownloadLatestVersion() {
        Debug.Log($"[INFO]: Downloading Latest Version");
        Stopwatch sw = Stopwatch.StartNew();

        using (UnityWebRequest www = UnityWebRequest.Get(LauncherDownloadURI)) {
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success) {
                Debug.Log(www.error);
                yield break;
            }

            // Creates the Updates folder first, because File.WriteAllBytes does not create missing
            // directories.
            Directory.CreateDirectory(new FileInfo(UpdateZipPath).DirectoryName);
            File.WriteAllBytes(UpdateZipPath, www.downloadHandler.data);
        }
        
        Debug.Log($"[INFO]: Downloaded Latest Version: {sw.Elapsed.TotalSeconds:0.00}s");
    }

    void StartUpdateProcess() {
        string command = 
              $"-replaceFolder \"{new FileInfo(ApplicationUpdaterPath).DirectoryName}\" " +
              $"-replaceWith \"{new FileInfo(UpdateZipPath).FullName}\" " +
              $"-delay 2000 " +
              $"-runAfter \"{new FileInfo("RealityLauncher.exe").FullName}\"";
        
        Debug.Log($"Running: {new FileInfo(ApplicationUpdaterPath).FullName} {command}");
        
        Process.Start(new ProcessStartInfo() {
            FileName = new FileInfo(ApplicationUpdaterPath).FullName,
            Arguments = command,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
        
        
        // Gives the updater half a second to launch before the launcher quits.
        Thread.Sleep(500);
              
        Application.Quit();
    }
}
