using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share one display: keys pressed for another process must not land in a test's window.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepopSetup.Tests
{
    // A profile of a test's own: the user's folders point into a temporary folder (Mono reads the XDG
    // variables on each call), and the registry keys that Setup writes are removed at the end, with
    // ~/.mono or ~/.mono/registry, where Mono keeps the registry, when the profile had none.
    sealed class Profile : IDisposable
    {
        public const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        static readonly string[] Vars = { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_DESKTOP_DIR" };
        public readonly string Root = Path.Combine(Path.GetTempPath(), "repop-test-" + Guid.NewGuid().ToString("N"));
        readonly string[] software;
        readonly string mono = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono");
        // The first of ~/.mono and ~/.mono/registry that the tests make, if any.
        readonly string made;

        public Profile()
        {
            Directory.CreateDirectory(Root);
            made = new[] { mono, Path.Combine(mono, "registry") }.FirstOrDefault(d => !Directory.Exists(d));
            // Mono's dialogs keep their places in ~/.mono/mwf_config, written at exit; this points
            // it into the profile, which is gone by then.
            typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig+MWFConfigInstance")
                .GetField("full_file_name", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(Root, "mwf_config"));
            foreach (string v in Vars) { Environment.SetEnvironmentVariable(v, Path.Combine(Root, v)); }
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software"))
            {
                software = k == null ? new string[0] : k.GetSubKeyNames();
            }
        }

        public string Desktop { get { return Path.Combine(Root, "XDG_DESKTOP_DIR"); } }

        public string StartMenuLink
        {
            get { return Path.Combine(Root, "XDG_CONFIG_HOME", "Microsoft", "Windows", "Start Menu", "Programs", "Repop.lnk"); }
        }

        public void Dispose()
        {
            // Lets the closed windows of this test leave the display, where they would stand in
            // the way of another process's keys.
            Application.DoEvents();
            foreach (string v in Vars) { Environment.SetEnvironmentVariable(v, null); }
            foreach (string key in new[] { @"Software\Repop", @"Software\ClassPinner", Uninstall + "Repop", Uninstall + "ClassPinner" })
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Run, true))
            {
                if (run != null) { run.DeleteValue("Repop", false); run.DeleteValue("ClassPinner", false); }
            }
            // Keys that a fresh profile didn't have, such as Software\Microsoft, go whole.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software", true))
            {
                foreach (string name in k.GetSubKeyNames().Except(software)) { k.DeleteSubKeyTree(name, false); }
            }
            Directory.Delete(Root, true);
            if (made != null) { Directory.Delete(made, true); }
        }
    }

    static class UI
    {
        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && (text == null || c.Text == text)) { return (T)c; }
                T inner = Find<T>(c, text);
                if (inner != null) { return inner; }
            }
            return null;
        }

        // The page on show; the banner is the one panel without controls.
        public static Panel Page(Form w)
        {
            return w.Controls.OfType<Panel>().Single(p => p.Visible && p.Controls.Count > 0);
        }

        public static string Title(Form w)
        {
            return Page(w).Controls[0].Text;
        }

        public static void Click(Form w, string button)
        {
            Find<Button>(w, button).PerformClick();
        }

        // Runs act, and answers a dialog that opens meanwhile with the button named answer. Returns
        // what the dialog said, or null when none opened.
        public static string Answer(string answer, Action act)
        {
            string said = null;
            using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer())
            {
                t.Interval = 200;
                t.Tick += delegate
                {
                    Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (d == null) { return; }
                    t.Stop();
                    FieldInfo text = d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    said = text != null ? (string)text.GetValue(d) : d.Text;
                    Find<Button>(d, answer).PerformClick();
                };
                t.Start();
                act();
            }
            return said;
        }

        public static string Exec(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        // For a window of another process: waits for the window titled title, focuses it (the last
        // match, a dialog over its owner), presses keys there and gives it time to act. The pause
        // before the keys lets a window that has just opened take its focus: keys before that are lost.
        public static void Key(string title, string keys)
        {
            Exec("timeout", "20 xdotool search --sync --onlyvisible --name \"^" + title + "$\" windowfocus --sync %@");
            Thread.Sleep(1000);
            Exec("xdotool", "key " + keys);
            Thread.Sleep(1000);
        }

        // Ends the Repop running from exe and says how many there were. Started by Setup under Mono,
        // it runs as mono-sgen, so it is found by its command line.
        public static int EndRepop(string exe)
        {
            int n = 0;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(exe)) { p.Kill(); n++; }
                }
                catch (IOException) { }
            }
            return n;
        }
    }
}
