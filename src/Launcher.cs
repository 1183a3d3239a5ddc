/*
 * Runs a bundled PowerShell script from an app folder beside the executable, with no window, and
 * returns its exit code. An optional --disc path reaches the script through an environment
 * variable. Error output is gathered by a background event into a bounded, locked buffer, and a
 * nonzero exit shows its tail in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal static class Launcher
{
    [STAThread]
    private static int Main(string[] args)
    {
        string title = "Guardian of the Globe";
        // Resolving against the executable's folder, not the current directory, finds the script
        // whatever directory the launcher is started from.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string script = Path.Combine(root, "app", "app.ps1");

        if (!File.Exists(script))
        {
            MessageBox.Show("app\\app.ps1 was not found next to this program.",
                title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        string windir = Environment.GetEnvironmentVariable("WINDIR") ?? "C:\\Windows";
        string powershell = Path.Combine(windir, "System32\\WindowsPowerShell\\v1.0\\powershell.exe");
        ProcessStartInfo psi = new ProcessStartInfo(
            powershell,
            "-STA -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"");
        psi.WorkingDirectory = root;
        psi.UseShellExecute = false;

        // Forward any --disc <path> the user passed to the script.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            string value = null;
            // Seven is the length of "--disc=", so "--disc=D:\" yields "D:\"; since the loop keeps
            // going, a later --disc overwrites an earlier one.
            if (arg.StartsWith("--disc="))
            {
                value = arg.Substring(7);
            }
            else if (arg == "--disc" && i + 1 < args.Length)
            {
                value = args[i + 1];
            }
            if (!String.IsNullOrEmpty(value))
            {
                psi.EnvironmentVariables["PS2APP_DISC"] = value;
            }
        }
        psi.CreateNoWindow = true;
        psi.RedirectStandardError = true;

        StringBuilder err = new StringBuilder();
        object gate = new object();
        Process proc = new Process();
        proc.StartInfo = psi;
        proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
        {
            if (e.Data == null) { return; }
            // The handler runs on a worker thread, so the lock keeps it from racing the read after
            // exit; at 6100 characters it drops the oldest 2100.
            lock (gate)
            {
                err.AppendLine(e.Data);
                // Keep only the tail so a chatty run cannot grow without bound.
                if (err.Length > 6000) { err.Remove(0, err.Length - 4000); }
            }
        };

        try { proc.Start(); }
        catch (Exception ex)
        {
            MessageBox.Show("Could not start Windows PowerShell:\n" + ex.Message,
                title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        proc.BeginErrorReadLine();

        while (!proc.HasExited) { System.Threading.Thread.Sleep(250); }
        // HasExited does not wait for the asynchronous reader, so this wait lets the last error
        // lines arrive, up to the end of the stream, before the buffer is read.
        proc.WaitForExit();

        int code = proc.ExitCode;
        if (code != 0)
        {
            string message;
            lock (gate) { message = err.ToString().Trim(); }
            if (message.Length > 1500) { message = message.Substring(message.Length - 1500); }
            MessageBox.Show("The app stopped with an error.\n\n" + message,
                title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Launcher failures return 1; otherwise the script's own exit code passes through.
        return code;
    }
}
