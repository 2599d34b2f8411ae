/*
 * Installs or removes the ClipElm driver package with pnputil, driven either by command-line
 * switches that return an exit code or by a small window with Load and Unload buttons. Both paths
 * go through Run, which calls Load or Unload, shows the outcome unless quiet is set, and appends
 * the buffered log to loader.log. Load stores the port, the optional baud and the package's
 * published name under SettingsKey in HKLM. Unload reads that name back to delete the package, so
 * it removes nothing unless a Load succeeded first.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Loader
{
    private const string Title = "ClipElm ELM327 driver loader";
    // Setup's uninstall deletes this key, so everything the loader saves goes under it.
    private const string SettingsKey = @"SOFTWARE\ClipElm";
    /// <summary>
    /// Shared by every run in the process. WriteLog empties it after each Run, so each window click
    /// logs only its own lines.
    /// </summary>
    private static readonly StringBuilder log = new StringBuilder();
    /// <summary>
    /// Set only from the command line. The window never sets it, so its runs always show dialogs.
    /// </summary>
    private static bool quiet;

    private static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ClipElm"); } }
    /// <summary>
    /// Resolved relative to the running executable, so the driver folder must sit beside the
    /// loader.
    /// </summary>
    private static string InfPath { get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "driver", "ClipElm.inf"); } }

    [STAThread]
    private static int Main(string[] args)
    {
        bool load = false;
        bool unload = false;
        string port = null;
        string baud = null;
        // Switches match case-insensitively. /port and /baud consume the next argument only when
        // one exists and are otherwise ignored. Unknown arguments are skipped.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i].ToLowerInvariant();
            if (arg == "/quiet" || arg == "/q" || arg == "-quiet" || arg == "/s") quiet = true;
            else if (arg == "/load" || arg == "-load") load = true;
            else if (arg == "/unload" || arg == "-unload") unload = true;
            else if ((arg == "/port" || arg == "-port") && i + 1 < args.Length) port = args[++i];
            else if ((arg == "/baud" || arg == "-baud") && i + 1 < args.Length) baud = args[++i];
        }
        // If both /load and /unload are given, loading wins because Run receives load as true.
        // With neither switch, the window opens and the exit code is always 0.
        if (load || unload) return Run(load, port, baud);
        ShowWindow();
        return 0;
    }

    /// <summary>
    /// One load or unload: 0 done, 3010 restart needed, 1 failed, the codes setup relies on.
    /// </summary>
    private static int Run(bool load, string port, string baud)
    {
        Log("ClipElm loader " + (load ? "load" : "unload") + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        int code;
        try
        {
            // Both methods return pnputil's exit code, which can only be 0 or 3010 here because
            // any other code throws. Unload also returns 0 when nothing is loaded.
            code = load ? Load(port, baud) : Unload();
            // SavedPort rereads the registry, so the message names the port Load just stored,
            // whether that port was passed in or reused.
            string text = load ? "The driver is loaded for the ELM327 on " + SavedPort() + "." : "The driver is unloaded.";
            if (code == 3010) text += Environment.NewLine + Environment.NewLine + "Windows asks for a restart to finish.";
            Show(text, false);
        }
        catch (Exception ex)
        {
            Log("ERROR: " + ex);
            Show(ex.Message + Environment.NewLine + Environment.NewLine + "Log: " + Path.Combine(DataDir, "loader.log"), true);
            // Any exception maps to exit code 1, including a FormatException from a baud such as
            // "38k4".
            code = 1;
        }
        // Runs after both success and failure, so the log is written before the code is returned.
        WriteLog();
        return code;
    }

    private static int Load(string port, string baud)
    {
        // An explicit port wins. Otherwise the saved one is reused, so a second load without /port
        // gets the earlier port.
        if (string.IsNullOrEmpty(port)) port = SavedPort();
        if (string.IsNullOrEmpty(port)) throw new InvalidOperationException("No ELM327 port is saved. Pick the port and press Load driver.");
        // Parsed before the package is added, so a bad value changes nothing.
        int baudRate = string.IsNullOrEmpty(baud) ? 0 : int.Parse(baud);
        string output;
        // The INF path is quoted so that a folder with spaces stays one argument. /install also
        // installs the package on matching devices.
        int code = PnpUtil("/add-driver \"" + InfPath + "\" /install", out output);
        // The oemN.inf name comes only from pnputil's text output. If that line is missing, the
        // name cannot be saved, so the run fails even when the exit code is 0.
        Match published = Regex.Match(output, @"Published Name:\s*(\S+)", RegexOptions.IgnoreCase);
        if ((code != 0 && code != 3010) || !published.Success)
            throw new InvalidOperationException("Windows did not add the driver package (pnputil exit code " + code + ").");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
        {
            key.SetValue("Port", port);
            // A missing, zero or negative baud writes nothing and leaves any previously saved Baud
            // value in place.
            if (baudRate > 0) key.SetValue("Baud", baudRate, RegistryValueKind.DWord);
            // Unload needs the oemN.inf name that Windows gave the package.
            key.SetValue("PublishedName", published.Groups[1].Value);
        }
        Log("Port " + port + (string.IsNullOrEmpty(baud) ? "" : ", baud " + baud) + ", package " + published.Groups[1].Value);
        return code;
    }

    private static int Unload()
    {
        // CreateSubKey creates the key if it is absent, so a missing key counts as nothing loaded
        // rather than as an error.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey))
        {
            string published = key.GetValue("PublishedName") as string;
            if (string.IsNullOrEmpty(published))
            {
                Log("No driver package is loaded");
                return 0;
            }
            string output;
            // /uninstall removes the driver from devices that use it, and /force deletes the
            // package even while it is in use.
            int code = PnpUtil("/delete-driver " + published + " /uninstall /force", out output);
            if (code != 0 && code != 3010)
                throw new InvalidOperationException("Windows did not remove the driver package " + published + " (pnputil exit code " + code + ").");
            // The name is cleared only after pnputil succeeds, so a failed removal can be retried
            // with the same name. Port and Baud stay saved for the next load.
            key.DeleteValue("PublishedName");
            return code;
        }
    }

    /// <summary>
    /// OpenSubKey opens the key read-only and never creates it. This returns null when the key or
    /// the value is absent.
    /// </summary>
    private static string SavedPort()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            return key == null ? null : key.GetValue("Port") as string;
    }

    private static int PnpUtil(string args, out string output)
    {
        ProcessStartInfo psi = new ProcessStartInfo("pnputil.exe", args);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            // Output is read to the end before waiting, so pnputil cannot block on a full output
            // pipe.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Log("pnputil " + args + " -> " + p.ExitCode + Environment.NewLine + output.Trim());
            return p.ExitCode;
        }
    }

    private static void ShowWindow()
    {
        Form form = new Form();
        form.Text = Title;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.ClientSize = new Size(330, 95);
        Label label = new Label { Text = "ELM327 port:", Location = new Point(12, 17), AutoSize = true };
        ComboBox ports = new ComboBox { Location = new Point(110, 14), Width = 208 };
        ports.Items.AddRange(SerialPort.GetPortNames());
        ports.Text = SavedPort();
        Button loadButton = new Button { Text = "Load driver", Location = new Point(12, 52), Size = new Size(150, 30) };
        Button unloadButton = new Button { Text = "Unload driver", Location = new Point(168, 52), Size = new Size(150, 30) };
        // The combo box text, typed or picked, is passed as the port. An empty box makes Load fall
        // back to the saved port. The window never sets a baud.
        loadButton.Click += delegate { Run(true, ports.Text, null); };
        unloadButton.Click += delegate { Run(false, null, null); };
        form.Controls.AddRange(new Control[] { label, ports, loadButton, unloadButton });
        Application.Run(form);
    }

    private static void Log(string line) { log.AppendLine(line); }

    /// <summary>
    /// Appends this run's lines to loader.log, then starts the next run afresh. Write errors are
    /// swallowed so they never replace the real exit code.
    /// </summary>
    private static void WriteLog()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.AppendAllText(Path.Combine(DataDir, "loader.log"), log.ToString() + Environment.NewLine);
        }
        catch (Exception) { }
        log.Length = 0;
    }

    private static void Show(string message, bool error)
    {
        // When quiet, both success and error dialogs are suppressed, and the outcome shows only in
        // the exit code and the log.
        if (quiet) return;
        MessageBox.Show(message, Title, MessageBoxButtons.OK, error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
    }
}
