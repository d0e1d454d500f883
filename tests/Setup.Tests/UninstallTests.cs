using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace RepopSetup.Tests
{
    // Setup and the uninstaller run here as their own processes, under mono, with a home folder of
    // their own (registry included), and are answered with xdotool.
    public class UninstallTests
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        // stubs/, with the stand-in cmd.exe, seen from tests/Setup.Tests/bin/<configuration>/net48
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Here, "../../../../../stubs"));

        static Process Mono(string home, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", args);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(psi);
        }

        // A key's folder in the registry that Mono keeps under home.
        static string Key(string home, string key)
        {
            return Path.Combine(home, ".mono", "registry", "CurrentUser", key.Replace('\\', '/').ToLowerInvariant());
        }

        static string Value(string home, string key, string name)
        {
            string file = Path.Combine(Key(home, key), "values.xml");
            if (!File.Exists(file)) { return null; }
            XElement v = XDocument.Load(file).Root.Elements("value").FirstOrDefault(e => (string)e.Attribute("name") == name);
            return v == null ? null : v.Value;
        }

        [Fact]
        public void SetupWithDirInstallsThere_AndTheUninstallStringRemovesRepopOnYesOnly()
        {
            string home = Path.Combine(Path.GetTempPath(), "repop-home-" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(home, "My Apps", "Repop");
            string exe = Path.Combine(dir, "Repop.exe"), unExe = Path.Combine(dir, "Uninstall.exe");
            string data = Directory.CreateDirectory(Path.Combine(home, ".config", "Repop")).FullName;
            string[] links = { Path.Combine(home, "Desktop", "Repop.lnk"), Path.Combine(home, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "Repop.lnk") };
            try
            {
                // What the restart as administrator passes: Setup opens on the folder page with that
                // folder, so Next, Install and Finish install there.
                using (Process setup = Mono(home, "\"" + Path.Combine(Here, "Setup.exe") + "\" \"/dir=" + dir + "\""))
                {
                    UI.Key("Repop Setup", "Return");
                    UI.Key("Repop Setup", "Return");
                    UI.Key("Repop Setup", "Return");
                    Assert.True(setup.WaitForExit(10000));
                }
                Assert.Equal(1, UI.EndRepop(exe));
                string uninstall = Value(home, Profile.Uninstall + "Repop", "UninstallString");
                Assert.Equal("\"" + unExe + "\" /uninstall", uninstall);

                using (Process un = Mono(home, uninstall))
                {
                    UI.Key("Repop Uninstall", "Tab Return");
                    Assert.True(un.WaitForExit(10000));
                }
                Assert.True(links.All(File.Exists) && Directory.Exists(data) && File.Exists(exe) && File.Exists(unExe));
                Assert.NotNull(Value(home, Profile.Run, "Repop"));

                using (Process un = Mono(home, uninstall))
                {
                    UI.Key("Repop Uninstall", "Return");
                    UI.Key("Repop Uninstall", "Return");
                    // The user takes a while over the last message; nothing deletes the running
                    // Uninstall.exe meanwhile.
                    Thread.Sleep(3000);
                    Assert.True(File.Exists(unExe));
                    UI.Key("Repop Uninstall", "Return");
                    Assert.True(un.WaitForExit(10000));
                }
                Assert.False(links.Any(File.Exists) || Directory.Exists(data) || File.Exists(exe));
                Assert.Null(Value(home, Profile.Run, "Repop"));
                Assert.False(Directory.Exists(Key(home, Profile.Uninstall + "Repop")) || Directory.Exists(Key(home, @"Software\Repop")));
                // cmd.exe deletes Uninstall.exe, then the empty folder, 2 seconds after it starts.
                for (int i = 0; i < 50 && Directory.Exists(dir); i++) { Thread.Sleep(200); }
                Assert.False(Directory.Exists(dir));
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }
    }
}
