using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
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
        new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in UiQueue.GetConsumingEnumerable()) action();
        }) { IsBackground = true }.Start();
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

    private static readonly BlockingCollection<Action> UiQueue = new();

    /// <summary>
    /// Runs a forms test on the one UI thread: Mono's WindowsFormsSynchronizationContext posts to the
    /// thread that first used it, and the forms' awaits must come back to the thread they run on.
    /// </summary>
    public static void OnUi(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiQueue.Add(() =>
        {
            try { body(); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(All<T>(c)));

    public static Button Button(Control root, string text) => All<Button>(root).First(b => b.Text == text);
}
