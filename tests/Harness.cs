using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NORRIFEN.Util;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary> The scene that example/ builds, run frame by frame in this process, with a home folder of its own. </summary>
sealed class Launcher : IDisposable
{
    public static readonly string Cdn = Environment.GetEnvironmentVariable("CDN");
    /// <summary>
    /// Captured when the type initialises, before any Launcher replaces Console.Out, so Dispose can
    /// put it back.
    /// </summary>
    static readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    readonly TextWriter logWriter;
    public readonly string Home;

    /// <summary>
    /// Runs once per process, before the first Launcher. It writes into CommandLineArgs' private
    /// store so the scene reads these settings as if they were passed on its command line.
    /// </summary>
    static Launcher()
    {
        // The settings that the README's start command passes on the command line.
        var args = (Dictionary<string, string>)typeof(CommandLineArgs).GetField("dataStore", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        foreach (var arg in LauncherProcess.Settings(Cdn + "/Launcher/Mac/RealityLauncher.version"))
            args[arg.Key] = arg.Value;
    }

    public Launcher(string home = null)
    {
        Home = home ?? NewHome();
        // HOME is set for the whole process, so only one launcher may run at a time; the assembly
        // attribute above keeps tests from running in parallel.
        Environment.SetEnvironmentVariable("HOME", Home);
        // Output may come from other threads. The synchronized wrapper serialises writes, and Log
        // locks the same wrapper while reading the buffer.
        Console.SetOut(logWriter = TextWriter.Synchronized(log));
        Program.BuildScene();
        // Waits until the version list has loaded, so tests start with KnownVersions filled.
        WaitFor("Latest: ");
    }

    public static string NewHome(params string[] builds)
    {
        string home = Path.Combine(Path.GetTempPath(), "reality-launcher-tests", Path.GetRandomFileName());
        foreach (string build in builds)
            Directory.CreateDirectory(Path.Combine(home, ".config/unity3d/RealityLauncher/Builds", build, "DoctorWho-WorldsApart.app/Contents/MacOS"));
        return Directory.CreateDirectory(home).FullName;
    }

    /// <summary>
    /// Ends in a slash so tests can append a build name with +.
    /// </summary>
    public string Builds => Path.Combine(Home, ".config/unity3d/RealityLauncher/Builds/");
    /// <summary>
    /// Looked up on each use; it is null once the scene has closed.
    /// </summary>
    public LauncherGameScreen Screen => Object.FindObjectOfType<LauncherGameScreen>();

    public string Log
    {
        get { lock (logWriter) return log.ToString(); }
    }

    public string Click(string button)
    {
        Assert.True(Program.Click(button), $"No shown button '{button}' on\n{Program.ScreenText()}");
        Player.RunFrame();
        return Program.ScreenText();
    }

    /// <summary> Runs frames, each after eachFrame if given, until the screen or the log shows the text. </summary>
    public string WaitFor(string text, double seconds = 10, Action eachFrame = null)
    {
        // The deadline is checked after each frame. A text that appears on the last frame still
        // passes, and at least one frame always runs.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(15))
        {
            eachFrame?.Invoke();
            Player.RunFrame();
            string screen = Program.ScreenText();
            if (screen.Contains(text) || Log.Contains(text))
                return screen;
            Assert.True(DateTime.UtcNow < end, $"'{text}' not shown on\n{screen}\n{Log}");
        }
    }

    /// <summary> Points the newest build at the server's held body, clicks the button and waits until half of it is shown downloaded. </summary>
    public string HeldDownload(TestServer server, string button)
    {
        Screen.KnownVersions[0].MacDownloadPath = server.Url;
        Click(button);
        // The server sends 1 MB of 2, so this waits for the download to stall at half.
        return WaitFor(" MB / 2.0 MB");
    }

    public static bool IsExecutable(string file)
    {
        // Exit code 0 only when the file exists and the current user may execute it.
        using var test = Process.Start(new ProcessStartInfo("/bin/sh", $"-c 'test -x \"{file}\"'") { UseShellExecute = false });
        test.WaitForExit();
        return test.ExitCode == 0;
    }

    public void Dispose()
    {
        // The quit takes effect on the next frame. The console is restored only after that frame
        // so its output still lands in the log.
        Application.Quit();
        Player.RunFrame();
        Console.SetOut(console);
    }
}

/// <summary> The launcher as its own program (example/), started with command-line arguments and typed to. </summary>
sealed class LauncherProcess : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    public readonly string Folder = Launcher.NewHome();

    public static Dictionary<string, string> Settings(string versionUri) => new Dictionary<string, string>
    {
        ["-versionURI"] = versionUri,
        ["-newsURI"] = Launcher.Cdn + "/Launcher/WhatsNewImages/DWWA_Production_Placeholder.png",
        ["-ptrNewsURI"] = Launcher.Cdn + "/Launcher/WhatsNewImages/DWWA_PTR_Placeholder.png",
    };

    public LauncherProcess(string arguments, Action<string> prepare = null)
    {
        // Runs before the start, so any files it makes exist when the program first looks.
        prepare?.Invoke(Folder);
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RealityLauncher.Example.exe")}\" {arguments}")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder,
        };
        start.EnvironmentVariables["HOME"] = Folder;
        process = Process.Start(start);
        // Handlers are attached before BeginOutputReadLine so no early line is missed. Both
        // streams feed one buffer, locked because the events arrive on other threads.
        process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.ErrorDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    public void Type(string line) => process.StandardInput.WriteLine(line);

    public void WaitFor(string text, double seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !Output.Contains(text); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < end, $"'{text}' not printed in\n{Output}");
    }

    /// <summary> Types Close and waits for the program to end. </summary>
    public void Close()
    {
        Type("Close");
        Assert.True(process.WaitForExit(10000), "The launcher did not quit on Close\n" + Output);
    }

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();
        process.Dispose();
    }
}

/// <summary> A one-route HTTP server on 127.0.0.1 for what the CDN does not have: a given answer, or a 2 MB body held back after its first half until Release. </summary>
sealed class TestServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly ManualResetEventSlim released = new ManualResetEventSlim();
    readonly Task answered;
    public readonly string Url;

    /// <summary> An address on 127.0.0.1 with a port that nothing listens on now. </summary>
    public static string FreeUrl()
    {
        // Port 0 lets the OS pick a free port. Stopping the probe leaves the port unused, so a
        // request there is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        return url;
    }

    public TestServer(int status = 200, string body = null)
    {
        Url = FreeUrl();
        listener.Prefixes.Add(Url);
        listener.Start();
        // Answers one request only.
        answered = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            // With no body, half is 1 << 20 = 1,048,576 zero bytes, sent twice.
            byte[] half = body == null ? new byte[1 << 20] : Encoding.UTF8.GetBytes(body);
            // The full 2 MB is declared up front while only half is sent. The client shows
            // progress out of 2.0 MB and stays at half until Release. With a body, the declared
            // length is just its byte count.
            context.Response.ContentLength64 = body == null ? 2 * half.Length : half.Length;
            context.Response.OutputStream.Write(half, 0, half.Length);
            context.Response.OutputStream.Flush();
            // Waits at most 30 s. If Release never comes, the second half is not written and Close
            // ends the response short of its declared length.
            if (body == null && released.Wait(30000))
                context.Response.OutputStream.Write(half, 0, half.Length);
            context.Response.Close();
        });
    }

    public void Release() => released.Set();

    public void Dispose()
    {
        // Release comes first so a held answer can finish before the wait.
        Release();
        answered.ContinueWith(_ => { }).Wait(10000); // a cancelled download may close the connection mid-write
        listener.Close();
    }
}
