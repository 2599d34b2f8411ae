using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class BuildInfo
{
    public const string Version = "1.0.332.1006";
    public const string Company = "Zenberia Korjaamo";
}

internal static class Setup
{
    private const string Title = "ClipElm setup";
    private const string Product = "ClipElm - ELM327 driver for Renault CLIP";
    private const string LoaderExe = "ClipElmLoader.exe";
    private const string SetupExe = "ClipElmSetup.exe";
    private const string ShortcutName = "ClipElm ELM327 driver loader.lnk";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ClipElm";
    private static readonly string[] DriverFiles = { "ClipElm.inf", "ClipElm.cat", "ClipElm.dll", "publisher.cer" };
    private static readonly StringBuilder log = new StringBuilder();
    private static bool quiet;

    // Full, because Mono gives ProgramFiles as "" and then starts no program by a relative path.
    private static string ProgramDir { get { return Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ClipElm")); } }
    private static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ClipElm"); } }
    private static string ShortcutPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ShortcutName); } }

    [STAThread]
    private static int Main(string[] args)
    {
        bool uninstall = false;
        string port = null;
        string baud = null;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i].ToLowerInvariant();
            if (arg == "/quiet" || arg == "/q" || arg == "-quiet" || arg == "/s") quiet = true;
            else if (arg == "/uninstall" || arg == "-uninstall" || arg == "/u") uninstall = true;
            else if ((arg == "/port" || arg == "-port") && i + 1 < args.Length) port = args[++i];
            else if ((arg == "/baud" || arg == "-baud") && i + 1 < args.Length) baud = args[++i];
        }
        try
        {
            int code = uninstall ? Uninstall() : Install(port, baud);
            WriteLog();
            return code;
        }
        catch (Exception ex)
        {
            Log("ERROR: " + ex);
            WriteLog();
            Show(ex.Message + Environment.NewLine + Environment.NewLine + "Log: " + Path.Combine(DataDir, "setup.log"), true);
            return 1;
        }
    }

    private static int Install(string port, string baud)
    {
        Log(Product + " " + BuildInfo.Version + " setup  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        if (!quiet)
        {
            DialogResult go = MessageBox.Show(
                "Install " + Product + ", version " + BuildInfo.Version + "?" + Environment.NewLine + Environment.NewLine +
                "Your ELM327 adapter is shown to CLIP as the RLT2002 CAN and ISO interfaces. After setup, pick the adapter's port in the loader and press Load driver.",
                Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            // 1602 is the Windows Installer exit code for a user cancel, so callers treat this
            // like a cancelled MSI.
            if (go != DialogResult.OK) return 1602;
        }
        // This is checked before any files are replaced. It decides whether the loader runs
        // without a port (reusing the saved one) and which closing message is shown.
        bool driverInstalled = DriverPackageInstalled();

        // A running loader keeps its exe locked, which would make overwriting it below fail.
        CloseLoaders();

        string driverDir = Path.Combine(ProgramDir, "driver");
        Directory.CreateDirectory(driverDir);
        // Clearing the folder keeps files left by an earlier package out of the new driver folder.
        foreach (string old in Directory.GetFiles(driverDir))
            File.Delete(old);
        foreach (string name in DriverFiles)
            Extract(name, Path.Combine(driverDir, name));
        Extract(LoaderExe, Path.Combine(ProgramDir, LoaderExe));
        string self = Assembly.GetExecutingAssembly().Location;
        // Skip when setup already runs from the installed copy, since copying a file onto itself
        // fails.
        if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(Path.Combine(ProgramDir, SetupExe)), StringComparison.OrdinalIgnoreCase))
            File.Copy(self, Path.Combine(ProgramDir, SetupExe), true);
        Log("Files: " + ProgramDir);

        string loader = Path.Combine(ProgramDir, LoaderExe);
        try
        {
            // A missing shortcut does not stop the install.
            CreateShortcut(ShortcutPath, loader, "Pick the ELM327 port and load or unload the RLT2002 driver");
            Log("Start menu: " + ShortcutPath);
        }
        catch (Exception ex) { Log("Start menu shortcut not created: " + ex.Message); }

        RegisterUninstall();

        int loaded = 0;
        if (!string.IsNullOrEmpty(port) || driverInstalled)
        {
            string loadArgs = "/load /quiet";
            // Quotes are stripped so the port value stays inside one quoted argument.
            if (!string.IsNullOrEmpty(port)) loadArgs += " /port \"" + port.Replace("\"", "") + "\"";
            // A baud value that is not all digits is dropped without a message, and the loader
            // gets no /baud.
            if (!string.IsNullOrEmpty(baud) && Regex.IsMatch(baud, "^[0-9]+$")) loadArgs += " /baud " + baud;
            loaded = RunWait(loader, loadArgs);
            Log("Loader " + loadArgs + " -> " + loaded + " (details in " + Path.Combine(DataDir, "loader.log") + ")");
            // Only exit code 1 counts as a failure. Other codes are just logged, and 3010 is
            // passed on below.
            if (loaded == 1)
                throw new InvalidOperationException("The driver files were installed, but loading the driver failed." + Environment.NewLine +
                                                    "See " + Path.Combine(DataDir, "loader.log"));
        }

        if (!quiet)
        {
            string text = Product + " " + BuildInfo.Version + " is installed." + Environment.NewLine + Environment.NewLine +
                          (driverInstalled ? "The driver was loaded again with your saved port." : "The loader opens now: pick the ELM327 port and press Load driver.") +
                          Environment.NewLine + Environment.NewLine +
                          "You find the loader later in the Start menu: ClipElm ELM327 driver loader.";
            if (loaded == 3010) text += Environment.NewLine + Environment.NewLine + "Windows asks for a restart to finish.";
            Show(text, false);
            ProcessStartInfo psi = new ProcessStartInfo(loader);
            psi.UseShellExecute = true;
            psi.WorkingDirectory = ProgramDir;
            Process.Start(psi);
        }
        // 3010 is the Windows Installer code for "restart required"; every other loader result
        // maps to success.
        return loaded == 3010 ? 3010 : 0;
    }

    private static void RegisterUninstall()
    {
        string setup = Path.Combine(ProgramDir, SetupExe);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", Product);
            key.SetValue("DisplayVersion", BuildInfo.Version);
            key.SetValue("Publisher", BuildInfo.Company);
            key.SetValue("DisplayIcon", Path.Combine(ProgramDir, LoaderExe));
            key.SetValue("InstallLocation", ProgramDir);
            key.SetValue("UninstallString", "\"" + setup + "\" /uninstall");
            key.SetValue("QuietUninstallString", "\"" + setup + "\" /uninstall /quiet");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes.
            key.SetValue("EstimatedSize", 400, RegistryValueKind.DWord);
        }
    }

    private static int Uninstall()
    {
        Log(Product + " " + BuildInfo.Version + " uninstall  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        if (!quiet)
        {
            DialogResult go = MessageBox.Show("Remove " + Product + "?" + Environment.NewLine + Environment.NewLine + "Close CLIP first.",
                Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (go != DialogResult.OK) return 1602;
        }
        CloseLoaders();
        string loader = Path.Combine(ProgramDir, LoaderExe);
        if (File.Exists(loader))
        {
            int unloaded = RunWait(loader, "/unload /quiet");
            Log("Loader /unload -> " + unloaded);
        }
        try { File.Delete(ShortcutPath); } catch (Exception) { }
        try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey); } catch (Exception) { }
        try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ClipElm"); } catch (Exception) { }
        // DataDir is never deleted, so the logs survive uninstall.
        Show(Product + " was removed. The logs stay in " + DataDir + ".", false);
        // The installed files are removed by a detached process a few seconds from now. It starts
        // after the message, so this setup.exe has exited and no longer locks the folder by then.
        ProcessStartInfo cleanup = new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"" + ProgramDir + "\"");
        cleanup.CreateNoWindow = true;
        cleanup.UseShellExecute = false;
        // Running cmd from ProgramDir would hold the folder open and stop its removal.
        cleanup.WorkingDirectory = Path.GetTempPath();
        Process.Start(cleanup);
        return 0;
    }

    private static bool DriverPackageInstalled()
    {
        string infDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        // Windows stores added INFs under generated oemN.inf names, so the package is found by its
        // catalog name, not by file name.
        foreach (string inf in Directory.GetFiles(infDir, "oem*.inf"))
        {
            string text;
            try
            {
                // BOM detection lets UTF-16 INFs be read. Files that cannot be read are skipped.
                using (StreamReader reader = new StreamReader(inf, Encoding.Default, true))
                    text = reader.ReadToEnd();
            }
            catch (Exception) { continue; }
            // Matches plain or decorated keys, e.g. "CatalogFile.NTamd64 = ClipElm.cat". The value
            // may be quoted and ends at whitespace, ';' or a quote.
            Match m = Regex.Match(text, @"^\s*CatalogFile(?:\.[A-Za-z0-9_]+)?\s*=\s*""?([^\s;""]+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (m.Success && string.Equals(m.Groups[1].Value, "clipelm.cat", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static void CloseLoaders()
    {
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LoaderExe)))
        {
            try
            {
                // CloseMainWindow returns false when there is no window. Each step waits at most 5
                // s, and errors such as an already exited process are ignored.
                if (!p.CloseMainWindow() || !p.WaitForExit(5000)) { p.Kill(); p.WaitForExit(5000); }
                Log("Closed a running loader");
            }
            catch (Exception) { }
        }
    }

    private static void CreateShortcut(string path, string target, string description)
    {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(shellType);
        object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Type linkType = link.GetType();
        linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
        linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
        linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { description });
        linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        Marshal.ReleaseComObject(link);
        Marshal.ReleaseComObject(shell);
    }

    private static void Extract(string name, string target)
    {
        // The using below disposes this stream even when the copy fails, so every retry reopens
        // the resource.
        Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (source == null) throw new InvalidOperationException("Setup is missing " + name);
        // Up to 11 attempts 500 ms apart, about 5 s, while a file is locked. Only IOException is
        // retried.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using (source)
                using (FileStream file = File.Create(target))
                    source.CopyTo(file);
                break;
            }
            catch (IOException)
            {
                if (attempt >= 10) throw;
                Thread.Sleep(500);
                source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            }
        }
    }

    private static int RunWait(string file, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = Path.GetDirectoryName(file);
        using (Process p = Process.Start(psi))
        {
            // There is no timeout, so setup blocks until the loader exits.
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    private static void Log(string line) { log.AppendLine(line); }

    /// <summary>
    /// The log is held in memory and appended once per run. Write errors are swallowed so they
    /// never replace the real exit code.
    /// </summary>
    private static void WriteLog()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.AppendAllText(Path.Combine(DataDir, "setup.log"), log.ToString() + Environment.NewLine);
        }
        catch (Exception) { }
    }

    private static void Show(string message, bool error)
    {
        // In quiet mode errors are not shown either, and only the exit code and setup.log report
        // them.
        if (quiet) return;
        MessageBox.Show(message, Title, MessageBoxButtons.OK, error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
    }
}
