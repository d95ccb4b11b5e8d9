using System;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Helpers that call macOS command-line tools. Both methods log any error and return false instead
/// of throwing.
/// </summary>
public static class MacOS {
    /// <summary> Given the root directory of an application (eg: the the directory containing an app: /Applications/Slack.app/ ) - mark the executable within to be executable </summary>
    /// <param name="applicationPath"> Root directory of an application. Can be anywhere on disk. </param>
    /// <returns> Success / Failure </returns>
    public static bool MakeApplicationExecutable(string applicationPath) {
        try {
            // The path is passed as a script argument and wrapped with "quoted form of", so spaces
            // in it reach chmod intact. The administrator prompt lets chmod change files the
            // current user does not own.
            Process process = Process.Start(new ProcessStartInfo() {
                FileName = "osascript",
                Arguments = $" -e \"on run argv\" -e \"do shell script \\\"chmod -R +x \\\" & quoted form of item 1 of argv with administrator privileges\" -e \"end run\" \"{applicationPath}/Contents/MacOS/\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = $"{applicationPath}/Contents/MacOS/"
            });

            process.WaitForExit();

            UnityEngine.Debug.Log(process.StandardOutput.ReadToEnd());

            // Any nonzero exit becomes an exception, so every failure reaches the one catch that
            // returns false.
            if (process.ExitCode != 0) {
                throw new Exception($"Exited With: {process.ExitCode}");
            }

            UnityEngine.Debug.Log($"{applicationPath} Is Now Executable");

            return true;
        } catch (Exception e) {
            UnityEngine.Debug.LogError($"Failed To Mark Application Executable: {e.Message}\n{e.StackTrace}");
            return false;
        }
    }
    
    /// <summary> Returns if the target application is executable </summary>
    /// <param name="applicationPath"> Root directory of an application </param>
    /// <returns> Success / Failure </returns>
    public static bool IsApplicationExecutable(string applicationPath) {
        try {
            // $0 is the bundle name without ".app", checked relative to Contents/MacOS. For
            // example, "/Applications/Slack.app" tests "./Slack".
            Process process = Process.Start(new ProcessStartInfo() {
                FileName = "/bin/sh",
                Arguments = $"-c \"test -x \\\"./$0\\\" && echo true || echo false\" \"{System.IO.Path.GetFileNameWithoutExtension(applicationPath)}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = $"{applicationPath}/Contents/MacOS/"
            });
            process.WaitForExit();

            if (process.ExitCode != 0) {
                throw new Exception($"Exited With: {process.ExitCode}");
            }

            string res = process.StandardOutput.ReadToEnd();
            
            UnityEngine.Debug.Log(res);

            // The script prints "true" or "false" with a newline. bool.TryParse ignores
            // surrounding whitespace, and any other output counts as not executable.
            if (bool.TryParse(res, out bool result)) {
                return result;
            }

            return false;
        } catch (Exception e) {
            UnityEngine.Debug.LogError($"Failed To Find Out If Application Was Executable: {e.Message}\n{e.StackTrace}");
            return false;
        }
    }
}
