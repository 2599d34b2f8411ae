/*
 * Integration tests that run the built setup through the stubs/windows runner, each in its own
 * temporary root, then inspect the files, registry values and INF packages left under that root.
 * Registry values are read from per-key values.xml files, and packages from the root's INF folder.
 * The logs in the shared DataDir keep growing across runs, so each test records their lengths when
 * it is constructed and reads only the bytes added after that. The interactive test drives the
 * setup window with xdotool on a private Xvfb display.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

// The programs share Mono's DataDir (/usr/share/ClipElm), so their logs are read one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built setup under Mono on a stand-in Windows folder of each test's own (stubs/windows).
public class SetupTests : IDisposable
{
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    const string DataDir = "/usr/share/ClipElm";
    readonly string root = Directory.CreateTempSubdirectory("clipelm").FullName;
    /// <summary>
    /// Field initializers run once per test instance, so these offsets mark where this test's log
    /// lines begin.
    /// </summary>
    readonly long setupLogStart = LogLength("setup.log"), loaderLogStart = LogLength("loader.log");

    /// <summary>
    /// Recursively deletes the whole temporary root after each test.
    /// </summary>
    public void Dispose() { Directory.Delete(root, true); }

    int Setup(params string[] args) { return Run(Path.Combine(Repo, "src/bin/Debug/net48/ClipElmSetup.exe"), args); }

    int Run(string exe, params string[] args)
    {
        using var p = Start(exe, args);
        p.WaitForExit();
        return p.ExitCode;
    }

    Process Start(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Repo, "stubs/windows"));
        // The runner receives the root first, then mono and the program, then the program's own
        // arguments.
        foreach (string arg in new[] { root, "mono", exe }.Concat(args)) psi.ArgumentList.Add(arg);
        return Process.Start(psi);
    }

    // Presses a key in the visible window titled "ClipElm setup", waiting until there is one.
    static void Press(string key)
    {
        var psi = new ProcessStartInfo("xdotool");
        foreach (string arg in new[] { "search", "--sync", "--onlyvisible", "--name", "ClipElm setup", "key", key }) psi.ArgumentList.Add(arg);
        using var p = Process.Start(psi);
        p.WaitForExit();
    }

    /// <summary>
    /// A missing log counts as length 0, so NewLog then reads the whole file.
    /// </summary>
    static long LogLength(string name) { var f = new FileInfo(Path.Combine(DataDir, name)); return f.Exists ? f.Length : 0; }

    static string NewLog(string name, long start)
    {
        // Throws if the log was never created.
        using var f = File.OpenRead(Path.Combine(DataDir, name));
        f.Seek(start, SeekOrigin.Begin);
        return new StreamReader(f).ReadToEnd();
    }

    string Registry(string key)
    {
        // Tests pass lowercase key paths. A missing file yields an empty string, which the
        // uninstall tests use to mean the key is gone.
        string file = Path.Combine(root, "registry/LocalMachine", key, "values.xml");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>
    /// Directory.GetFiles throws if the INF folder does not exist.
    /// </summary>
    string[] Packages() { return Directory.GetFiles(Path.Combine(root, "INF")).Select(Path.GetFileName).ToArray(); }

    [Fact]
    public void QuietInstallWithPortInstallsAndLoads()
    {
        Assert.Equal(0, Setup("/quiet", "/port", "COM3", "/baud", "38400"));
        foreach (string file in new[] { "driver/ClipElm.inf", "driver/ClipElm.cat", "driver/ClipElm.dll", "driver/publisher.cer", "ClipElmLoader.exe", "ClipElmSetup.exe" })
            Assert.True(File.Exists(Path.Combine(root, "ClipElm", file)), file);
        // The stored uninstall command line is XML-escaped, so the quote after the exe appears as
        // &quot;.
        Assert.Contains("ClipElmSetup.exe&quot; /uninstall /quiet", Registry("software/microsoft/windows/currentversion/uninstall/clipelm"));
        Assert.Matches("\"Port\"\\s+type=\"string\">COM3<", Registry("software/clipelm"));
        Assert.Matches("\"Baud\"\\s+type=\"int\">38400<", Registry("software/clipelm"));
        // Exactly one package is expected, named oem0.inf as the first published name.
        Assert.Equal(new[] { "oem0.inf" }, Packages());
        Assert.Contains("CatalogFile=ClipElm.cat", File.ReadAllText(Path.Combine(root, "INF/oem0.inf")));
    }

    [Fact]
    public void InstallAgainLoadsWithTheSavedPort()
    {
        Assert.Equal(0, Setup("/quiet", "/port", "COM7"));
        Assert.Equal(0, Setup("/quiet"));
        Assert.Contains("Loader /load /quiet -> 0", NewLog("setup.log", setupLogStart));
        // Both runs must log the same port and package name. This shows the second run reused COM7
        // and the repeated add still left one package.
        Assert.Equal(2, Regex.Matches(NewLog("loader.log", loaderLogStart), "Port COM7, package oem0.inf").Count);
        Assert.Equal(new[] { "oem0.inf" }, Packages());
    }

    [Fact]
    public void FailingLoadMakesSetupFail()
    {
        // A loaded package with no saved port: the loader has no port to load with.
        File.Copy(Path.Combine(Repo, "src/driver/ClipElm.inf"), Path.Combine(Directory.CreateDirectory(Path.Combine(root, "INF")).FullName, "oem4.inf"));
        Assert.Equal(1, Setup("/quiet"));
        Assert.Contains("ERROR: System.InvalidOperationException: The driver files were installed, but loading the driver failed", NewLog("setup.log", setupLogStart));
        Assert.Contains("No ELM327 port is saved", NewLog("loader.log", loaderLogStart));
    }

    [Fact]
    public void BaudThatIsNotAllDigitsIsDropped()
    {
        // The expected setup log shows the loader called with no /baud at all, so no Baud value is
        // written.
        Assert.Equal(0, Setup("/quiet", "/port", "COM3", "/baud", "38k4"));
        Assert.Contains("Loader /load /quiet /port \"COM3\" -> 0", NewLog("setup.log", setupLogStart));
        Assert.DoesNotContain("Baud", Registry("software/clipelm"));
    }

    [Fact]
    public void QuietUninstallRemovesWhatInstallPut()
    {
        Assert.Equal(0, Setup("/quiet", "/port", "COM3"));
        string installed = Path.Combine(root, "ClipElm");
        Assert.Equal(0, Run(Path.Combine(installed, "ClipElmSetup.exe"), "/uninstall", "/quiet"));
        Assert.Empty(Packages());
        Assert.Equal("", Registry("software/microsoft/windows/currentversion/uninstall/clipelm"));
        Assert.Equal("", Registry("software/clipelm"));
        // Polls for up to about 10 s, because the folder disappears some time after setup exits.
        for (int i = 0; i < 100 && Directory.Exists(installed); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(installed));
        Assert.Matches("driver for Renault CLIP 1.0.332.1006 setup [\\s\\S]* uninstall ", NewLog("setup.log", setupLogStart));
    }

    [Fact]
    public void InteractiveUninstallRemovesTheFolderAfterItsLastMessage()
    {
        Assert.Equal(0, Setup("/quiet", "/port", "COM3"));
        string installed = Path.Combine(root, "ClipElm");
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 800x600x24") { RedirectStandardOutput = true });
        // With -displayfd 1, Xvfb writes the display number it picked to stdout, so the test uses
        // whatever free display it got.
        Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
        using var setup = Start(Path.Combine(installed, "ClipElmSetup.exe"), "/uninstall");
        try
        {
            // Confirms the uninstall prompt. The loop then waits up to about 10 s for the settings
            // key to disappear.
            Press("Return");
            for (int i = 0; i < 100 && Registry("software/clipelm") != ""; i++) Thread.Sleep(100);
            // The removal waits about 3 s once started, so a running setup.exe would be removed here.
            Thread.Sleep(5000);
            Assert.True(Directory.Exists(installed));
            // Dismisses the last message, after which the folder is expected to be removed.
            Press("Return");
            Assert.True(setup.WaitForExit(10000));
            Assert.Equal(0, setup.ExitCode);
            for (int i = 0; i < 100 && Directory.Exists(installed); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(installed));
        }
        finally
        {
            // Kill(true) also ends the child processes.
            if (!setup.HasExited) setup.Kill(true);
            xvfb.Kill();
        }
    }
}
