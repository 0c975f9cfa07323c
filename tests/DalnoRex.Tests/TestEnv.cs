using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DalnoRex.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalnoRex.Tests;

/// <summary>Per-run data folder for LocalStore, the stand-in server, and a message pump for forms.</summary>
internal static class TestEnv
{
    static TestEnv()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Path.Combine(Path.GetTempPath(), "dalnorex-tests-" + Guid.NewGuid().ToString("N")));
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "data"))) dir = dir.Parent!;
        Stubs = Path.Combine(dir.FullName, "stubs");
        if (!File.Exists(Path.Combine(Stubs, "media", ".done")))
            Process.Start("bash", Path.Combine(Stubs, "make-media.sh"))!.WaitForExit();
    }

    public static string Stubs { get; }

    /// <summary>Call first in every test that touches LocalStore.</summary>
    public static void Init() { }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static PanelServer Server(string? root = null) => new(root ?? Stubs, FreePort());

    /// <summary>Runs the UI thread's messages until the condition holds; fails after the timeout.</summary>
    public static void Pump(Func<bool> until, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!until())
        {
            Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Forms' awaits come back to this thread, as in the program.</summary>
    public static void Ui()
    {
        Init();
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(All<T>(c)));

    public static Button Button(Control root, string text) => All<Button>(root).First(b => b.Text == text);
}
