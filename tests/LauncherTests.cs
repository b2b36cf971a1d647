using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// Runs the built LauncherMt5.exe under Mono from a temporary install folder beside the stand-in
// terminal64.exe, with XDG_CONFIG_HOME (Mono's ApplicationData) in a temporary folder.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so the GUID gives every test its own root, and Dispose
    /// removes it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    private readonly string install;
    private readonly string config;

    public LauncherTests()
    {
        // The non-ASCII folder puts such characters into the launched path, the hash input and
        // origin.txt.
        install = Path.Combine(root, "交易", "MT5");
        // This folder is not created here, so AssertNothingSeeded can treat its absence as
        // "nothing written to roaming".
        config = Path.Combine(root, "xdg");
        Directory.CreateDirectory(install);
        // Both executables must be built into the test output directory.
        foreach (string exe in new[] { "LauncherMt5.exe", "terminal64.exe" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), Path.Combine(install, exe));
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    /// <summary>
    /// This is the roaming folder the tests expect the launcher to seed, keyed by the hash of the
    /// install path.
    /// </summary>
    private string Roaming => Path.Combine(config, "MetaQuotes", "Terminal", ServerSeedMt5.ComputeTerminalHash(install));

    private string In(string file) => Path.Combine(install, file);

    /// <summary>
    /// Creating the parent first lets nested names such as "server-pack/servers.dat" work.
    /// </summary>
    private void Put(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(In(file)));
        File.WriteAllText(In(file), text);
    }

    private static string Xdotool(string args)
    {
        // timeout kills xdotool after 30 seconds, so a search --sync for a box that never appears
        // fails instead of hanging.
        var psi = new ProcessStartInfo("timeout", "30 xdotool " + args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using (Process p = Process.Start(psi))
            return p.StandardOutput.ReadToEnd();
    }

    // Where a message box is expected, checks its title and closes it with Return.
    private int Launch(bool box = false)
    {
        // The quotes keep the install path a single argument to mono.
        var psi = new ProcessStartInfo("mono", "\"" + In("LauncherMt5.exe") + "\"") { UseShellExecute = false };
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
        using (Process p = Process.Start(psi))
        {
            try
            {
                if (box)
                {
                    Xdotool("search --sync --onlyvisible --name OK");
                    // The regex "." matches every named visible window, so this checks that some
                    // window carries the expected title.
                    Assert.Contains("提示", Xdotool("search --onlyvisible --name . getwindowname %@"));
                    Xdotool("key Return");
                }
                // If the launcher has not exited within 60 seconds, this assertion fails and the
                // finally block kills it.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
            finally
            {
                // A box left open would take the next test's Return.
                if (!p.HasExited)
                    p.Kill();
            }
        }
    }

    // The launcher does not wait for the terminal, so its log is awaited.
    private void AssertStarted(string log)
    {
        // Polls every 100 ms, at most 300 times (about 30 seconds), for the exact expected text. A
        // second launch therefore needs two lines.
        for (int i = 0; i < 300 && !(File.Exists(In("terminal64.log")) && File.ReadAllText(In("terminal64.log")) == log); i++)
            Thread.Sleep(100);
        // A timeout is reported here as a text mismatch.
        Assert.Equal(log, File.ReadAllText(In("terminal64.log")));
    }

    private void AssertSeeded(string seed)
    {
        Assert.Equal(seed, File.ReadAllText(In("Config/servers.dat")));
        Assert.Equal(seed, File.ReadAllText(Path.Combine(Roaming, "config", "servers.dat")));
    }

    private void AssertNothingSeeded()
    {
        Assert.False(File.Exists(In("Config/servers.dat")));
        Assert.False(Directory.Exists(config));
    }

    [Fact]
    public void LaunchSeedsBothCopiesAndStartsPortable()
    {
        Put("server-pack/servers.dat", "seed 1");
        Assert.Equal(0, Launch());
        AssertStarted("/portable\n");
        AssertSeeded("seed 1");
        Assert.Equal(install + Environment.NewLine, File.ReadAllText(Path.Combine(Roaming, "origin.txt")));

        Put("server-pack/servers.dat", "seed 2");
        Assert.Equal(0, Launch());
        AssertStarted("/portable\n/portable\n");
        AssertSeeded("seed 2");
    }

    [Fact]
    public void ConfigSeedIsCopiedBackIntoServerPack()
    {
        Put("Config/servers.dat", "kept");
        Assert.Equal(0, Launch());
        AssertStarted("/portable\n");
        Assert.Equal("kept", File.ReadAllText(In("server-pack/servers.dat")));
        AssertSeeded("kept");
    }

    [Fact]
    public void NoSeedStillStartsTheTerminal()
    {
        Assert.Equal(0, Launch());
        AssertStarted("/portable\n");
        AssertNothingSeeded();
    }

    [Fact]
    public void MissingTerminalShowsInfoAndSeedsNothing()
    {
        File.Delete(In("terminal64.exe"));
        Put("server-pack/servers.dat", "seed");
        Assert.Equal(1, Launch(box: true));
        AssertNothingSeeded();
    }

    [Fact]
    public void SeedingFailureShowsErrorAndDoesNotStartTheTerminal()
    {
        Put("server-pack/servers.dat", "seed");
        // A file named Config blocks creating Config/servers.dat, which forces the seeding step to
        // fail.
        Put("Config", "a file, not a folder");
        Assert.Equal(1, Launch(box: true));
        // No log means the terminal was never started after the failure.
        Assert.False(File.Exists(In("terminal64.log")));
    }

    [Fact]
    public void HashIgnoresLetterCaseAndTrailingSeparator()
    {
        string hash = ServerSeedMt5.ComputeTerminalHash("/opt/Trade/MT5");
        Assert.Equal(hash, ServerSeedMt5.ComputeTerminalHash("/OPT/trade/mt5/"));
        Assert.NotEqual(hash, ServerSeedMt5.ComputeTerminalHash("/opt/Trade/MT4"));
    }

    [Fact]
    public void BlankPathAndMissingSeedAreRefused()
    {
        Assert.Throws<ArgumentException>(() => ServerSeedMt5.NormalizeInstallPath(" "));
        Assert.Throws<FileNotFoundException>(() => ServerSeedMt5.ApplyServersDat(install, In("none.dat")));
    }
}
