// Stand-in for Unity's Application, Display, Screen, Debug, PlayerPrefs and HeaderAttribute: Unity cannot run
// here. Only the members that src/ and example/ call, written from those callers.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying { get; internal set; } = true;

        /// <summary> A folder under the user's home, as Unity's is on Linux; made if missing. </summary>
        public static string persistentDataPath =>
            Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config/unity3d/RealityLauncher")).FullName;

        /// <summary> The browser is a host program: the address is printed. </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

        /// <summary> Ends the run after this frame: every object is destroyed. </summary>
        public static void Quit() => Player.quitRequested = true;
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
    }

    public static class Screen
    {
        /// <summary> There is no window here: nothing to resize. </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    /// <summary> Kept in a file under persistentDataPath, so that values last to the next start. </summary>
    public static class PlayerPrefs
    {
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static ILookup<string, string> Read() =>
            (File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0]).Select(l => l.Split('=')).ToLookup(p => p[0], p => p[1]);

        public static int GetInt(string key, int defaultValue) =>
            int.TryParse(Read()[key].LastOrDefault(), out int value) ? value : defaultValue;

        public static void SetInt(string key, int value) =>
            File.WriteAllLines(FilePath, Read().Where(g => g.Key != key).Select(g => g.Key + "=" + g.Last()).Append(key + "=" + value));
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }
}
