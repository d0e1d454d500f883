/*
 * Drives the Setup wizard in this process through its controls, each test inside a Profile so that
 * folders, shortcuts and registry keys land in a temporary profile and are removed afterwards.
 * Open builds and shows a Wizard, and Install clicks through from Welcome to the last page. The
 * tests then check the installed files, the shortcuts as lnkinfo reads them back, the registry
 * values and the page titles. Dialogs are answered by UI.Answer, whose timer clicks a button in
 * the first modal form that appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RepopSetup.Tests
{
    public class WizardTests
    {
        const string Launch = "Run Repop when Setup finishes";

        /// <summary>
        /// Shown modelessly, so the test thread can go on clicking buttons while the window is
        /// open; every test here passes null.
        /// </summary>
        static Wizard Open(string preset)
        {
            Wizard w = new Wizard(preset);
            w.Show();
            return w;
        }

        /// <summary>
        /// The Repop.exe that Setup carries as a resource; the installed copy and the folder page's
        /// size figure are both checked against it.
        /// </summary>
        static byte[] Payload()
        {
            using (Stream s = typeof(Wizard).Assembly.GetManifestResourceStream("payload.exe"))
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        // Runs the wizard from Welcome to Finish into dir, with the option boxes named in cleared off.
        static Wizard Install(string dir, params string[] cleared)
        {
            Wizard w = Open(null);
            UI.Click(w, "Next >");
            // With null text, Find returns the first TextBox in the control tree, which on this
            // page is the folder box.
            UI.Find<TextBox>(w, null).Text = dir;
            UI.Click(w, "Next >");
            foreach (string box in cleared) { UI.Find<CheckBox>(w, box).Checked = false; }
            // A null answer means no dialog opened during the install, so a warning or error fails
            // the test here rather than being clicked away.
            Assert.Null(UI.Answer("OK", delegate { UI.Click(w, "Install"); }));
            Assert.Equal("Repop is ready", UI.Title(w));
            return w;
        }

        [Fact]
        public void OpensOnWelcome_AndOffersAnUpdateWhereClassPinnerWas()
        {
            using (new Profile())
            {
                using (Wizard w = Open(null)) { Assert.Equal("Welcome to Repop Setup", UI.Title(w)); }
                // Info.AlreadyInstalled also counts Software\ClassPinner, so the wizard opens on
                // the update page; Profile deletes the key afterwards.
                Registry.CurrentUser.CreateSubKey(@"Software\ClassPinner").Dispose();
                using (Wizard w = Open(null)) { Assert.Equal("Update Repop", UI.Title(w)); }
            }
        }

        [Fact]
        public void Install_CopiesLinksAndRegistersRepop_ThenFinishClosesWithoutAsking()
        {
            using (Profile pr = new Profile())
            {
                string dir = Path.Combine(pr.Root, "My Apps", "Repop");
                string exe = Path.Combine(dir, "Repop.exe"), unExe = Path.Combine(dir, "Uninstall.exe");
                // The window is not disposed here, since Finish at the end of the test must close
                // it.
                Wizard w = Install(dir);
                // The stand-in Repop was started.
                Assert.Equal(1, UI.EndRepop(exe));
                Assert.Equal(Payload(), File.ReadAllBytes(exe));
                // Uninstall.exe is a byte-for-byte copy of the running executable.
                Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(unExe));
                foreach (string link in new[] { pr.StartMenuLink, Path.Combine(pr.Desktop, "Repop.lnk") })
                {
                    // lnkinfo parses the files written by Info.MakeShortcut: its LocalBasePath,
                    // WORKING_DIR and NAME_STRING are compared below.
                    string info = UI.Exec("lnkinfo", "\"" + link + "\"");
                    Assert.Matches("Local path\\s+: " + Regex.Escape(exe) + "\n", info);
                    Assert.Matches("Working directory\\s+: " + Regex.Escape(dir) + "\n", info);
                    Assert.Matches("Description\\s+: Tasks widget with countdowns and alarms\n", info);
                }
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Profile.Run))
                {
                    Assert.Equal("\"" + exe + "\"", run.GetValue("Repop"));
                }
                using (RegistryKey app = Registry.CurrentUser.OpenSubKey(@"Software\Repop"))
                {
                    Assert.Equal(dir, app.GetValue("InstallDir"));
                }
                using (RegistryKey un = Registry.CurrentUser.OpenSubKey(Profile.Uninstall + "Repop"))
                {
                    Assert.Equal("Repop", un.GetValue("DisplayName"));
                    Assert.Equal("3.1", un.GetValue("DisplayVersion"));
                    Assert.Equal(dir, un.GetValue("InstallLocation"));
                    Assert.Equal("\"" + unExe + "\" /uninstall", un.GetValue("UninstallString"));
                    Assert.Equal(1, un.GetValue("NoModify"));
                    Assert.Equal(1, un.GetValue("NoRepair"));
                    // Sizes are in whole KB, truncated: for example, 30000 + 70000 bytes gives
                    // 100000 / 1024 = 97.
                    Assert.Equal((int)((new FileInfo(exe).Length + new FileInfo(unExe).Length) / 1024), un.GetValue("EstimatedSize"));
                }
                // The text under the last page's title shows the folder on a line of its own.
                Assert.Contains("\n" + dir + "\n", UI.Page(w).Controls[1].Text);
                // If a dialog did open, Answer would click No and return its text, so the null
                // shows that Finish asked nothing.
                Assert.Null(UI.Answer("No", delegate { UI.Click(w, "Finish"); }));
                Assert.True(w.IsDisposed);
            }
        }

        [Fact]
        public void InstallWithOptionsOff_RemovesTheLinksAndRunValueOfAnEarlierInstall()
        {
            using (Profile pr = new Profile())
            {
                string dir = Path.Combine(pr.Root, "Repop");
                string desktopLink = Path.Combine(pr.Desktop, "Repop.lnk");
                Install(dir, Launch).Dispose();
                Assert.True(File.Exists(desktopLink) && File.Exists(pr.StartMenuLink));
                // A second install over the first, with every option off, must take away what the
                // first one left.
                Install(dir, Launch, "Create a desktop shortcut", "Add to the Start menu",
                    "Start Repop when Windows starts (recommended, so alarms can ring)").Dispose();
                Assert.False(File.Exists(desktopLink) || File.Exists(pr.StartMenuLink));
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Profile.Run))
                {
                    Assert.Null(run.GetValue("Repop"));
                }
            }
        }

        [Fact]
        public void Update_EndsTheRunningRepopAndRemovesClassPinner()
        {
            using (Profile pr = new Profile())
            {
                string dir = Path.Combine(pr.Root, "Repop");
                // A process named Repop: one run by mono is named mono-sgen here, which KillRunning
                // can't tell from others.
                string repopProgram = Path.Combine(Directory.CreateDirectory(Path.Combine(pr.Root, "bin")).FullName, "Repop");
                File.Copy("/bin/sleep", repopProgram);
                using (Process repop = Process.Start(repopProgram, "60"))
                {
                    // These plant the ClassPinner leftovers that Info.RemoveOldVersion deletes.
                    using (RegistryKey run = Registry.CurrentUser.CreateSubKey(Profile.Run)) { run.SetValue("ClassPinner", "ClassPinner.exe"); }
                    Registry.CurrentUser.CreateSubKey(Profile.Uninstall + "ClassPinner").Dispose();
                    Registry.CurrentUser.CreateSubKey(@"Software\ClassPinner").Dispose();
                    string oldLink = Path.Combine(Directory.CreateDirectory(pr.Desktop).FullName, "ClassPinner.lnk");
                    File.WriteAllText(oldLink, "");

                    Install(dir, Launch).Dispose();
                    // Install returns only after Kill and its WaitForExit, so the sleep process
                    // has already ended.
                    Assert.True(repop.HasExited);
                    Assert.False(File.Exists(oldLink));
                    using (RegistryKey run = Registry.CurrentUser.OpenSubKey(Profile.Run))
                    {
                        Assert.Null(run.GetValue("ClassPinner"));
                    }
                    Assert.Null(Registry.CurrentUser.OpenSubKey(Profile.Uninstall + "ClassPinner"));
                    Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\ClassPinner"));
                }
            }
        }

        [Fact]
        public void FolderPage_WarnsOfAPathThatIsNotFull_AndNormalisesAGoodOne()
        {
            using (Profile pr = new Profile())
            using (Wizard w = Open(null))
            {
                UI.Click(w, "Next >");
                // The size is rounded up to whole KB: a 1025-byte payload gives (1025 + 1023) /
                // 1024 = 2.
                Assert.NotNull(UI.Find<Label>(w, "Space required: about " + (Payload().Length + 1023) / 1024 + " KB."));
                TextBox box = UI.Find<TextBox>(w, null);
                // A relative path and the bare root are both rejected, and the folder page stays
                // on show.
                foreach (string bad in new[] { "Apps/Repop", "/" })
                {
                    box.Text = bad;
                    Assert.StartsWith("Please choose a full folder path", UI.Answer("OK", delegate { UI.Click(w, "Next >"); }));
                    Assert.Equal("Choose install location", UI.Title(w));
                }
                // The surrounding spaces are trimmed and "x/.." is folded away, leaving
                // Root/Repop.
                box.Text = " " + pr.Root + "/x/../Repop ";
                UI.Click(w, "Next >");
                Assert.Equal(Path.Combine(pr.Root, "Repop"), box.Text);
                Assert.Equal("Choose options", UI.Title(w));
            }
        }

        [Fact]
        public void Browse_AppendsRepopUnlessThePickedFolderEndsInIt()
        {
            using (Profile pr = new Profile())
            using (Wizard w = Open(null))
            {
                UI.Click(w, "Next >");
                TextBox box = UI.Find<TextBox>(w, null);
                string apps = Directory.CreateDirectory(Path.Combine(pr.Root, "Apps")).FullName;
                string repop = Directory.CreateDirectory(Path.Combine(apps, "Repop")).FullName;
                // The dialog opens at the folder in the box, which OK picks.
                box.Text = apps;
                // Picking Apps gets Repop appended; the second pick, already ending in Repop,
                // leaves the box unchanged.
                UI.Answer("OK", delegate { UI.Click(w, "Browse..."); });
                Assert.Equal(repop, box.Text);
                UI.Answer("OK", delegate { UI.Click(w, "Browse..."); });
                Assert.Equal(repop, box.Text);
            }
        }

        [Fact]
        public void Cancel_AsksFirst_AndNoKeepsTheWizardOpen()
        {
            using (new Profile())
            using (Wizard w = Open(null))
            {
                // The text that Answer returns is the question itself; No leaves the wizard open,
                // and Yes below closes it.
                Assert.Equal("Are you sure you want to exit Setup?", UI.Answer("No", delegate { UI.Click(w, "Cancel"); }));
                Assert.False(w.IsDisposed);
                UI.Answer("Yes", delegate { UI.Click(w, "Cancel"); });
                Assert.True(w.IsDisposed);
            }
        }
    }
}
