using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Automation;

namespace Mankala
{
    // A single invisible keyboard-focus catcher, so the window owns the keyboard.
    class KeySink : Control
    {
        public KeySink()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleName = "Mancala";
            AccessibleRole = AccessibleRole.Client;
            // A 1x1 size keeps the control focusable while showing almost nothing.
            Size = new Size(1, 1);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Every key except Alt combinations reaches the control as input, so arrows and Tab
            // are not used for focus moves, while Alt keeps menu and system shortcuts.
            return (keyData & Keys.Alt) == 0;
        }

        // A focus sink would be silent to a screen reader; announce through it so
        // the focused window has its own channel.
        public void Notify(string text, bool interrupt)
        {
            AccessibilityObject.RaiseAutomationNotification(
                AutomationNotificationKind.Other,
                interrupt ? AutomationNotificationProcessing.ImportantMostRecent
                          : AutomationNotificationProcessing.ImportantAll,
                text);
        }
    }

    static class Program
    {
        public const string Version = "1.0.1";
        public const bool Beta = false;

        public static string Title { get { return "Mancala " + Version + (Beta ? " (Beta)" : ""); } }

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int pid);

        // A per-user, version-keyed cache. Everything is run from here, never from
        // the folder the exe happens to sit in.
        public static readonly string Root =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mankala");

        public static readonly string Bin = Path.Combine(Root, "app-" + Version);

        static string LoaderName()
        {
            string arch = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            // An x64 or x86 process on an ARM64 machine still gets the arm64 loader here, because
            // the environment variable is checked before the process bitness.
            if (arch == "ARM64") return "WebView2Loader.arm64.dll.gz";
            return Environment.Is64BitProcess ? "WebView2Loader.x64.dll.gz" : "WebView2Loader.x86.dll.gz";
        }

        // A launch that finds the game already running brings that one forward
        // and exits instead.
        static void ShowRunning()
        {
            Process me = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName(me.ProcessName))
            {
                // A copy still starting up has no main window yet; it is skipped, so the launch
                // may exit without bringing anything forward.
                if (p.Id == me.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                AllowSetForegroundWindow(p.Id);
                // 9 is SW_RESTORE; a minimized window is restored before it is brought forward, as
                // bringing it forward alone would leave it minimized.
                if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                SetForegroundWindow(p.MainWindowHandle);
                return;
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Waits for the previous run that handed off an update to exit.
            int pid;
            if (args.Length == 2 && args[0] == "--after-update" && int.TryParse(args[1], out pid))
            {
                // The wait is capped at 15 seconds; a pid that has already exited throws, and that
                // is ignored so the update cleanup still runs.
                try { Process.GetProcessById(pid).WaitForExit(15000); }
                catch (Exception) { }
            }
            Updater.Cleanup();

            bool created;
            using (Mutex m = new Mutex(true, "Local\\MankalaGame", out created))
            {
                // The mutex is held for the whole run by the using block; a second launch only
                // brings the running copy forward and leaves.
                if (!created) { ShowRunning(); return; }

                // Set before any control is created, as these switches only take
                // effect for windows created after the call.
                AppContext.SetSwitch("Switch.UseLegacyAccessibilityFeatures", false);
                // Switches are read once, on first use, so the reads must come before any control
                // or automation object is made; setting .2 and .3 as well keeps the newer
                // automation behaviour, which the notifications in KeySink rely on.
                AppContext.SetSwitch("Switch.UseLegacyAccessibilityFeatures.2", false);
                AppContext.SetSwitch("Switch.UseLegacyAccessibilityFeatures.3", false);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                try { Prepare(); }
                catch (Exception ex)
                {
                    MessageBox.Show(GameForm.Tx(
                                        "Не вдалося підготувати гру до запуску.\n\n",
                                        "Could not prepare the game to start.\n\n",
                                        "Oyun başlatılmaya hazırlanamadı.\n\n") + ex.Message,
                                    GameForm.Tx("Манкала", "Mancala", "Mangala"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                Run();
            }
        }

        // Application.Run is in its own NoInlining method so the JIT does not try
        // to load the WebView2 managed assemblies before the resolver above is
        // installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run()
        {
            Application.Run(new GameForm());
        }

        // The page and the WebView2 files live gzipped inside the exe. index.html
        // is rewritten every run; the others only when missing.
        static void Prepare()
        {
            Directory.CreateDirectory(Bin);
            Unpack("index.html.gz", "index.html", true);
            Unpack("Microsoft.Web.WebView2.Core.dll.gz", "Microsoft.Web.WebView2.Core.dll", false);
            Unpack("Microsoft.Web.WebView2.WinForms.dll.gz", "Microsoft.Web.WebView2.WinForms.dll", false);
            Unpack(LoaderName(), "WebView2Loader.dll", false);

            // Tidy away runtime directories from older versions, never the running one.
            foreach (string d in Directory.GetDirectories(Root, "app-*"))
            {
                // The comparison ignores case because Windows paths are case-insensitive, so Bin
                // is never deleted here.
                if (string.Equals(d, Bin, StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.Delete(d, true); } catch (Exception) { /* still in use: next run */ }
            }
        }

        static void Unpack(string resource, string file, bool always)
        {
            string path = Path.Combine(Bin, file);
            // Unless "always" is set, an existing file is taken as complete and reused without a
            // check. This holds because Bin is keyed by Version, so a new build gets a fresh
            // folder.
            if (!always && File.Exists(path)) return;

            string tmp = path + ".tmp";
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
            using (FileStream f = File.Create(tmp)) gz.CopyTo(f);
            // File.Move will not overwrite, so the old copy is removed first. Writing to ".tmp"
            // and then moving means a crash mid-write leaves no half-written file under the real
            // name, which a later run would otherwise skip as present.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            string n = new AssemblyName(e.Name).Name;
            // Returning null hands any other assembly back to the normal lookup. Only WebView2
            // names are mapped to Bin, so e.g. "Microsoft.Web.WebView2.Core" loads
            // Bin\Microsoft.Web.WebView2.Core.dll.
            if (!n.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase)) return null;
            string path = Path.Combine(Bin, n + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
