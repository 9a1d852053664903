/*
 * Starts the program. It reads the command-line options, fixes the data folder and ini path, and
 * installs crash handlers. It then waits for an old instance when asked to, applies any pending
 * restore, loads the settings, sets language, zoom and theme, and runs the main window. The order
 * matters: Cfg.DataDir must be set before the restore and Cfg.Load use it, and the restore must
 * run before the settings are read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Matahari
{
    /// <summary>The start: data folder, settings, language, then the main window.</summary>
    public static class Program
    {
        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>What a restore applied at this start said; MainForm shows it once.</summary>
        public static string RestoreMessage;

        [STAThread]
        public static void Main(string[] args)
        {
            string dataDir = null, script = null;
            int waitPid = 0;
            // Options are read as pairs, and i + 1 < args.Length guarantees each one a value. A
            // trailing option without a value, or an unknown word, is skipped. An unparsable
            // --waitpid leaves waitPid at 0, so nothing waits.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") dataDir = args[++i];
                else if (args[i] == "--waitpid") int.TryParse(args[++i], out waitPid);
                else if (args[i] == "--test") script = args[++i];
            }
            // A relative --data folder becomes absolute. The default is "Matahari" in the user's
            // application data folder.
            Cfg.DataDir = Path.GetFullPath(dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Matahari"));
            Directory.CreateDirectory(Cfg.DataDir);
            Cfg.IniPath = Path.Combine(Cfg.DataDir, "Matahari.ini");

            // UI-thread exceptions and those from any other thread both end in Crash.
            Application.ThreadException += (s, e) => Crash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A restart for a restore waits until the old instance has let go of the files.
            if (waitPid > 0)
                try { Process.GetProcessById(waitPid).WaitForExit(30000); } catch (ArgumentException) { }
            // This runs before Cfg.Load, so the settings read afterwards are the restored ones.
            RestoreMessage = Backup.ApplyPendingRestore(Cfg.DataDir);

            Cfg.Load();
            Lang.Set(Cfg.Language);
            Theme.SetZoom(Cfg.Zoom);
            Theme.Set(Cfg.Dark);
            HelpForm.InstallF1();
            var main = new MainForm();
            // Creating MainForm installs the Windows Forms synchronization context on this thread,
            // so Tasks.Init receives the UI context only because it is called after the form is
            // created.
            Tasks.Init(SynchronizationContext.Current);
            if (script != null) main.Shown += (s, e) => main.TestOpen(script);
            Application.Run(main);
        }

        static void Crash(Exception e)
        {
            // Each step has its own empty catch, so a failure to write the log or show the box
            // cannot throw again out of the handler. A null exception still logs a timestamped
            // line and shows "?".
            try { File.AppendAllText(Path.Combine(Cfg.DataDir, "crash.log"), DateTime.Now.ToString("s") + "  " + e + "\r\n\r\n"); } catch { }
            try { Dialogs.Error(null, e?.Message ?? "?"); } catch { }
        }
    }
}
