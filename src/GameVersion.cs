using System;
using System.IO;
using UnityEngine;

[Serializable]
public class GameVersion {
    public string Version;
    public string PatchNotes;
    public string WhatsNew;
    public string DownloadPath;
    public string MacDownloadPath;

    public int LauncherVersion;
    public int VersionInt;

    public bool IsPTR;

    /// <summary>
    /// Names of the stored record fields for each version property; Version is read from a key with
    /// a different name, and Branch has no matching field on this class.
    /// </summary>
    public static class DynamoKeys {
        public const string Version = "VersionNumber";
        public const string PatchNotes = "PatchNotes";
        public const string WhatsNew = "WhatsNew";
        public const string DownloadPath = "DownloadPath";
        public const string MacDownloadPath = "MacDownloadPath";
        public const string LauncherVersion = "LauncherVersion";
        public const string Branch = "Branch";
    }

    /// <summary>
    /// Builds the bundle path under the app's persistent data folder; for example, Version "1.2"
    /// gives persistentDataPath/Builds/1.2/DoctorWho-WorldsApart.app.
    /// </summary>
    public string GetFullBuildPath() {
        return Path.Combine(Application.persistentDataPath, $"Builds/{Version}/DoctorWho-WorldsApart.app");
    }

    /// <summary>
    /// Uses a caller-chosen root with no Builds segment, so buildFolder "/b" and Version "1.2" give
    /// "/b/1.2/DoctorWho-WorldsApart.app".
    /// </summary>
    public string GetFullBuildPath(string buildFolder) {
        return Path.Combine(buildFolder, $"{Version}/DoctorWho-WorldsApart.app");
    }

    public string GetFullFolderPath() {
        return Path.Combine(Application.persistentDataPath, $"Builds/{Version}");
    }

    public string GetFullFolderPath(string buildFolder) {
        return Path.Combine(buildFolder, $"{Version}");
    }

}
