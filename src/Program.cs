/*
 * A Windows Forms setup program that also serves as its own uninstaller. Main chooses the mode
 * from the arguments and the executable's file name. A "/uninstall" argument, or running under the
 * name Uninstall.exe, goes to Uninstaller.Run. Otherwise a named mutex lets only one Wizard run at
 * a time, and any "/dir=" folder is passed in. Wizard switches five panel pages through Go, whose
 * page index also drives the banner's step indicator; Next validates the folder, which may
 * relaunch Setup elevated with "/dir=", and then runs Install. Install copies the embedded
 * payload.exe resource to Repop.exe, copies Setup as Uninstall.exe, and writes shortcuts and
 * per-user registry entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RepopSetup
{
    // The Setup window: 5 pages (Welcome > Folder > Options > Install > Finish)
    public class Wizard : Form
    {
        /// <summary>
        /// Accent fills the primary button and marks the finished steps in the banner; Ink and Soft
        /// colour headings and hints.
        /// </summary>
        static readonly Color Accent = Color.FromArgb(91, 115, 255);
        static readonly Color Ink = Color.FromArgb(25, 28, 36);
        static readonly Color Soft = Color.FromArgb(90, 96, 110);

        /// <summary>
        /// These indices must match the order in which the constructor calls NewPage, because
        /// NewPage appends each panel to pages and Go shows pages[p].
        /// </summary>
        const int PWelcome = 0, PFolder = 1, POptions = 2, PInstall = 3, PFinish = 4;

        List<Panel> pages = new List<Panel>();
        int page;
        /// <summary>
        /// installed stops OnFormClosing from asking for confirmation, and busy makes it refuse
        /// every close while Install is running.
        /// </summary>
        bool installed, busy;

        Button bBack, bNext, bCancel;
        TextBox tDir;
        CheckBox cbDesktop, cbStartMenu, cbStartup, cbLaunch;
        ProgressBar progress;
        Label lblStatus, lblDone, lblSpace;
        Icon bigIcon;

        public Wizard(string presetDir)
        {
            SuspendLayout();
            // Dpi scaling from a 96 DPI base: every coordinate below is written for 96 DPI and
            // scaled by the form.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            Text = "Repop Setup";
            Icon = Info.LoadIcon(new Size(32, 32));
            bigIcon = Info.LoadIcon(new Size(64, 64));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(620, 400);

            // The banner holds no controls and is drawn entirely in PaintBanner. It is the only
            // Panel on the form that is not in pages, which is how Go finds it to repaint.
            Panel banner = new Panel();
            banner.Location = new Point(0, 0);
            banner.Size = new Size(190, 400);
            banner.Paint += PaintBanner;
            Controls.Add(banner);

            // A 2-pixel label with a 3D border serves as the horizontal rule above the buttons.
            Label sep = new Label();
            sep.BorderStyle = BorderStyle.Fixed3D;
            sep.AutoSize = false;
            sep.Location = new Point(190, 346);
            sep.Size = new Size(430, 2);
            Controls.Add(sep);

            bBack = MakeButton("< Back", false);
            bBack.Location = new Point(338, 358);
            // Back is only visible on the Folder and Options pages, so page - 1 always lands on
            // Welcome or Folder.
            bBack.Click += delegate { Go(page - 1); };
            bNext = MakeButton("Next >", true);
            bNext.Location = new Point(428, 358);
            bNext.Click += delegate { NextClicked(); };
            bCancel = MakeButton("Cancel", false);
            bCancel.Location = new Point(526, 358);
            bCancel.Click += delegate { Close(); };
            Controls.Add(bBack);
            Controls.Add(bNext);
            Controls.Add(bCancel);
            // Pressing Enter clicks bNext, so Enter on the Folder page goes through ValidateDir.
            AcceptButton = bNext;

            // update only changes the heading and the first sentence of the Welcome page; the
            // pages and steps are the same either way.
            bool update = Info.AlreadyInstalled;

            // ---- 0 Welcome ----
            Panel w = NewPage(update ? "Update Repop" : "Welcome to Repop Setup");
            w.Controls.Add(Body(
                (update ? "Setup will update Repop (formerly ClassPinner) to version 3.1. Your tasks and settings are kept.\n\n"
                        : "Setup will install Repop 3.1 on your computer.\n\n")
              + "Repop pins your tasks to the corner of your screen with live countdowns, and rings an alarm when time's up.\n\nClick Next to continue.", 52, 150));

            // ---- 1 Folder ----
            Panel f = NewPage("Choose install location");
            f.Controls.Add(Body("Setup will install Repop in the folder below. To pick a different folder, click Browse.", 52, 44));
            tDir = new TextBox();
            tDir.Location = new Point(0, 104);
            tDir.Size = new Size(300, 24);
            // presetDir comes from a "/dir=" argument, which ValidateDir passes when it restarts
            // Setup as administrator.
            tDir.Text = string.IsNullOrEmpty(presetDir) ? Info.DefaultDir : presetDir;
            f.Controls.Add(tDir);
            Button br = MakeButton("Browse...", false);
            br.Location = new Point(308, 102);
            br.Size = new Size(84, 28);
            br.Click += delegate { Browse(); };
            f.Controls.Add(br);
            // The size text is computed once, when the window is built.
            lblSpace = Body("Space required: about " + PayloadSizeText() + ".", 146, 20);
            f.Controls.Add(lblSpace);
            f.Controls.Add(Hint("The default folder doesn't need administrator rights. Folders like Program Files will ask for permission.", 176));

            // ---- 2 Options ----
            Panel o = NewPage("Choose options");
            cbDesktop = Check("Create a desktop shortcut", 56, true);
            cbStartMenu = Check("Add to the Start menu", 84, true);
            cbStartup = Check("Start Repop when Windows starts (recommended, so alarms can ring)", 112, true);
            cbLaunch = Check("Run Repop when Setup finishes", 140, true);
            o.Controls.Add(cbDesktop);
            o.Controls.Add(cbStartMenu);
            o.Controls.Add(cbStartup);
            o.Controls.Add(cbLaunch);

            // ---- 3 Install ----
            Panel p = NewPage("Installing...");
            progress = new ProgressBar();
            progress.Location = new Point(0, 64);
            progress.Size = new Size(392, 22);
            progress.Maximum = 100;
            p.Controls.Add(progress);
            lblStatus = Body("", 96, 40);
            p.Controls.Add(lblStatus);

            // ---- 4 Finish ----
            Panel done = NewPage("Repop is ready");
            lblDone = Body("", 52, 200);
            done.Controls.Add(lblDone);

            // An elevated restart carries a preset folder, so it opens on the Folder page, where
            // Next validates that folder again, this time with admin rights.
            Go(string.IsNullOrEmpty(presetDir) ? PWelcome : PFolder);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Creates a hidden page panel to the right of the banner with a heading, and registers it
        /// in pages. The order of calls therefore fixes each page's index.
        /// </summary>
        Panel NewPage(string title)
        {
            Panel pn = new Panel();
            pn.Location = new Point(214, 22);
            pn.Size = new Size(392, 312);
            pn.Visible = false;
            Label h = new Label();
            h.Text = title;
            h.Font = new Font("Segoe UI Semibold", 14F);
            h.ForeColor = Ink;
            h.AutoSize = true;
            h.Location = new Point(-2, 0);
            pn.Controls.Add(h);
            pages.Add(pn);
            Controls.Add(pn);
            return pn;
        }

        /// <summary>
        /// Fixed-size labels are as wide as the page, so long text wraps inside the height given.
        /// </summary>
        Label Body(string text, int y, int h)
        {
            Label l = new Label();
            l.Text = text;
            l.ForeColor = Color.FromArgb(55, 60, 72);
            l.AutoSize = false;
            l.Location = new Point(0, y);
            l.Size = new Size(392, h);
            return l;
        }

        Label Hint(string text, int y)
        {
            Label l = Body(text, y, 40);
            l.ForeColor = Soft;
            return l;
        }

        CheckBox Check(string text, int y, bool on)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Checked = on;
            c.AutoSize = false;
            c.Location = new Point(2, y);
            c.Size = new Size(390, 24);
            return c;
        }

        /// <summary>
        /// A primary button is borderless with the accent fill and white text; other buttons are
        /// white with a thin grey border.
        /// </summary>
        static Button MakeButton(string text, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.Size = new Size(84, 28);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = primary ? 0 : 1;
            b.FlatAppearance.BorderColor = Color.FromArgb(200, 204, 214);
            b.BackColor = primary ? Accent : Color.White;
            b.ForeColor = primary ? Color.White : Color.FromArgb(40, 44, 56);
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            return b;
        }

        /// <summary>
        /// k scales the 400-pixel design height to the actual panel height. For example, at a
        /// height of 500, k is 1.25 and the icon is drawn at (27, 37) with a size of 70.
        /// </summary>
        void PaintBanner(object sender, PaintEventArgs e)
        {
            Panel p = (Panel)sender;
            Graphics g = e.Graphics;
            Rectangle r = p.ClientRectangle;
            using (LinearGradientBrush b = new LinearGradientBrush(r, Color.FromArgb(22, 24, 31), Color.FromArgb(42, 27, 74), 70F))
            {
                g.FillRectangle(b, r);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float k = p.Height / 400F;
            int px = (int)(22 * k), size = (int)(56 * k);
            g.DrawIcon(bigIcon, new Rectangle(px, (int)(30 * k), size, size));
            using (Font f1 = new Font("Segoe UI Semibold", 15F))
            {
                TextRenderer.DrawText(g, "Repop", f1, new Point(px - 3, (int)(96 * k)), Color.White);
            }
            using (Font f2 = new Font("Segoe UI", 9F))
            {
                TextRenderer.DrawText(g, "Tasks, countdowns\nand alarms - pinned\nto your screen.", f2,
                    new Rectangle(px - 1, (int)(130 * k), p.Width - px - 8, (int)(70 * k)), Color.FromArgb(170, 178, 205), TextFormatFlags.WordBreak);
            }
            // The five labels line up with the page constants, so index i is compared directly
            // with page.
            string[] steps = { "Welcome", "Location", "Options", "Install", "Finish" };
            int y = (int)(230 * k);
            using (Font n = new Font("Segoe UI", 9F))
            using (Font nb = new Font("Segoe UI Semibold", 9F))
            {
                for (int i = 0; i < steps.Length; i++)
                {
                    // The current step gets a mint dot and white semibold text, earlier steps an
                    // accent dot, and later steps a dim dot.
                    bool cur = i == page, done = i < page;
                    Color c = cur ? Color.FromArgb(124, 245, 210) : done ? Accent : Color.FromArgb(70, 76, 100);
                    using (SolidBrush b = new SolidBrush(c))
                    {
                        g.FillEllipse(b, px, y + (int)(5 * k), (int)(8 * k), (int)(8 * k));
                    }
                    TextRenderer.DrawText(g, steps[i], cur ? nb : n, new Point(px + (int)(16 * k), y),
                        cur ? Color.White : Color.FromArgb(150, 158, 185));
                    // Rows are 24 design pixels apart, starting at 230.
                    y += (int)(24 * k);
                }
            }
            using (Font vf = new Font("Segoe UI", 8F))
            {
                TextRenderer.DrawText(g, "Version 3.1", vf, new Point(px - 1, p.Height - (int)(28 * k)), Color.FromArgb(120, 128, 155));
            }
        }

        /// <summary>
        /// Reports the embedded payload's size in kilobytes, rounded up and never below 1. For
        /// example, 1,500 bytes becomes 1.46, which shows as 2 KB. If the resource is missing or
        /// reading it throws, the fixed "1 MB" text is returned.
        /// </summary>
        static string PayloadSizeText()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
                {
                    if (s != null) { return Math.Max(1, (int)Math.Ceiling(s.Length / 1024.0)).ToString() + " KB"; }
                }
            }
            catch { }
            return "1 MB";
        }

        // ---- navigation ----

        void Go(int p)
        {
            // An out-of-range index is ignored and leaves the current page unchanged.
            if (p < 0 || p >= pages.Count) { return; }
            page = p;
            for (int i = 0; i < pages.Count; i++) { pages[i].Visible = (i == p); }
            // Back is hidden on Welcome, Install and Finish, so the user cannot step back into or
            // out of a running install.
            bBack.Visible = (p == PFolder || p == POptions);
            // On Options the button reads Install, because NextClicked starts the install from
            // there rather than moving to the next page.
            bNext.Text = p == PFinish ? "Finish" : (p == POptions ? "Install" : "Next >");
            // During Install both Next and Cancel are disabled, and busy also blocks closing the
            // window.
            bNext.Enabled = (p != PInstall);
            bCancel.Visible = (p != PFinish);
            bCancel.Enabled = (p != PInstall);
            // repaint the banner so the step indicator follows the current page
            foreach (Control c in Controls)
            {
                // Only the banner matches this test. Invalidating it makes PaintBanner redraw the
                // step dots for the new page.
                if (c is Panel && !pages.Contains((Panel)c)) { c.Invalidate(); }
            }
            // keyboard focus onto the folder box when it appears
            if (p == PFolder) { ActiveControl = tDir; } else { bNext.Focus(); }
        }

        /// <summary>
        /// Folder advances only after ValidateDir succeeds, Options starts Install, and Finish
        /// closes the window. Welcome simply advances, and Next is disabled on the Install page.
        /// </summary>
        void NextClicked()
        {
            if (page == PFolder)
            {
                if (!ValidateDir()) { return; }
                Go(POptions);
                return;
            }
            if (page == POptions) { Install(); return; }
            if (page == PFinish) { Close(); return; }
            Go(page + 1);
        }

        /// <summary>
        /// Opens the folder picker at the current folder, or at its parent when the folder doesn't
        /// exist yet. It appends a "Repop" subfolder unless the chosen path already ends in Repop.
        /// For example, C:\Tools becomes C:\Tools\Repop, while C:\Tools\Repop is kept as it is.
        /// </summary>
        void Browse()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Choose the folder to install Repop in. A \"Repop\" folder will be created inside it.";
                dlg.ShowNewFolderButton = true;
                try
                {
                    string cur = tDir.Text.Trim();
                    string parent = Directory.Exists(cur) ? cur : Path.GetDirectoryName(cur);
                    if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent)) { dlg.SelectedPath = parent; }
                }
                catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                string chosen = dlg.SelectedPath;
                if (!chosen.TrimEnd('\\').EndsWith("Repop", StringComparison.OrdinalIgnoreCase))
                {
                    chosen = Path.Combine(chosen, "Repop");
                }
                tDir.Text = chosen;
            }
        }

        /// <summary>
        /// First checks the path's form: longer than 3 characters, which rejects a bare root like
        /// C:\, rooted, and free of invalid characters. The normalized full path is then written
        /// back so Install uses the same text.
        /// </summary>
        bool ValidateDir()
        {
            string dir = tDir.Text.Trim();
            bool ok;
            try { ok = dir.Length > 3 && Path.IsPathRooted(dir) && dir.IndexOfAny(Path.GetInvalidPathChars()) < 0; }
            catch { ok = false; }
            if (!ok)
            {
                MessageBox.Show(this, "Please choose a full folder path, for example:\n" + Info.DefaultDir,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            dir = Path.GetFullPath(dir);
            tDir.Text = dir;
            try
            {
                Directory.CreateDirectory(dir);
                // CreateDirectory does nothing for a folder that already exists, so writing and
                // deleting a randomly named probe file is what proves files can be written there.
                string probe = Path.Combine(dir, ".write_test_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // If Setup is already elevated, a restart would not help, so the user is asked to
                // pick another folder.
                if (Info.IsAdmin())
                {
                    MessageBox.Show(this, "Setup can't write to that folder. Please choose another one.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (MessageBox.Show(this, "Installing to this folder needs administrator permission.\n\nRestart Setup as administrator?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try
                    {
                        // Starts an elevated copy of Setup with "/dir=" for this folder. Setting
                        // installed before Close skips the exit confirmation. The new instance's
                        // 5-second wait on the mutex in Main gives this window time to close. If
                        // the elevation prompt is declined, Process.Start throws and this window
                        // stays open.
                        ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, "/dir=\"" + dir + "\"");
                        psi.Verb = "runas";
                        psi.UseShellExecute = true;
                        Process.Start(psi);
                        installed = true;
                        Close();
                    }
                    catch { }
                }
                // Returns false whether or not a restart was started, so the page never advances
                // here.
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Can't use that folder:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        // ---- install ----

        void Step(int pct, string text)
        {
            // Clamps the value to the 0..100 range of the progress bar.
            progress.Value = Math.Max(0, Math.Min(100, pct));
            lblStatus.Text = text;
            lblStatus.Refresh();
            progress.Refresh();
            // Install runs on the UI thread, so Refresh and DoEvents are what let the label and
            // bar redraw between steps; the short sleep keeps each step visible.
            Application.DoEvents();
            Thread.Sleep(120);
        }

        /// <summary>
        /// Runs the install steps in order on the UI thread and reports progress through Step.
        /// Running copies are closed before Repop.exe is overwritten. Any exception stops the
        /// remaining steps and returns to the Options page.
        /// </summary>
        void Install()
        {
            string dir = tDir.Text.Trim();
            string exe = Path.Combine(dir, "Repop.exe");
            busy = true;
            Go(PInstall);
            try
            {
                Step(5, "Closing Repop if it's running...");
                Info.KillRunning();
                Info.RemoveOldVersion();

                Step(20, "Copying files...");
                Directory.CreateDirectory(dir);
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
                {
                    if (src == null) { throw new Exception("This setup file is damaged (the program is missing inside it)."); }
                    // File.Create overwrites an existing Repop.exe from an earlier install.
                    using (FileStream dst = File.Create(exe)) { src.CopyTo(dst); }
                }
                string unExe = Path.Combine(dir, "Uninstall.exe");
                if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(unExe), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(Application.ExecutablePath, unExe, true);
                }
                Info.TryDelete(Path.Combine(dir, "Uninstall.bat"));

                Step(45, "Creating shortcuts...");
                // An unchecked option deletes any shortcut left by an earlier install, so a re-run
                // matches the current choices.
                if (cbStartMenu.Checked) { Info.MakeShortcut(Info.StartMenuLink, exe, dir, "Tasks widget with countdowns and alarms"); }
                else { Info.TryDelete(Info.StartMenuLink); }
                if (cbDesktop.Checked) { Info.MakeShortcut(Info.DesktopLink, exe, dir, "Tasks widget with countdowns and alarms"); }
                else { Info.TryDelete(Info.DesktopLink); }

                Step(65, "Registering with Windows...");
                // A per-user Run value, written under HKEY_CURRENT_USER. DeleteValue with false
                // does not throw when the value is absent.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (cbStartup.Checked) { run.SetValue("Repop", "\"" + exe + "\""); }
                    else { run.DeleteValue("Repop", false); }
                }
                // InstallDir is kept under Software\Repop, a key the uninstaller deletes.
                using (RegistryKey app = Registry.CurrentUser.CreateSubKey(@"Software\Repop"))
                {
                    app.SetValue("InstallDir", dir);
                }
                // Add/Remove Programs entry
                using (RegistryKey un = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Repop"))
                {
                    un.SetValue("DisplayName", "Repop");
                    un.SetValue("DisplayVersion", "3.1");
                    un.SetValue("Publisher", "Repop");
                    un.SetValue("DisplayIcon", exe + ",0");
                    un.SetValue("InstallLocation", dir);
                    // Quoted path plus "/uninstall", which Main routes to Uninstaller.Run.
                    un.SetValue("UninstallString", "\"" + unExe + "\" /uninstall");
                    un.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    un.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    un.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    long bytes = 0;
                    try { bytes = new FileInfo(exe).Length + new FileInfo(unExe).Length; } catch { }
                    // EstimatedSize is in kilobytes and at least 1. For example, files of 300,000
                    // and 150,000 bytes total 450,000 bytes, which becomes 439.
                    un.SetValue("EstimatedSize", (int)Math.Max(1, bytes / 1024), RegistryValueKind.DWord);
                }

                Step(90, "Finishing...");
                if (cbLaunch.Checked)
                {
                    ProcessStartInfo psi = new ProcessStartInfo(exe);
                    psi.WorkingDirectory = dir;
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }

                Step(100, "Done.");
                // installed is set before showing Finish so that closing from there does not ask
                // for confirmation.
                installed = true;
                lblDone.Text = "Repop 3.1 has been installed to:\n" + dir + "\n\n"
                    + (cbLaunch.Checked ? "It's running now. Look at the top-left corner of your screen and hover the small dot to add your first task.\n\n"
                                        : "Open it from the Start menu or desktop shortcut.\n\n")
                    + "To remove it later, use Settings > Apps > Installed apps in Windows.";
                busy = false;
                Go(PFinish);
            }
            catch (Exception ex)
            {
                // busy is cleared so the window can be closed again. Files and entries already
                // written are left in place, and the user can retry from Options.
                busy = false;
                MessageBox.Show(this, "Setup couldn't finish:\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Go(POptions);
            }
        }

        /// <summary>
        /// Refuses every close while busy. Before a successful install, only a close the user
        /// starts asks for confirmation; other close reasons go through without asking.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (busy) { e.Cancel = true; return; }
            if (!installed && e.CloseReason == CloseReason.UserClosing)
            {
                if (MessageBox.Show(this, "Are you sure you want to exit Setup?", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            }
            base.OnFormClosing(e);
        }
    }

    // Uninstaller mode (Setup.exe /uninstall or run as Uninstall.exe).
    static class Uninstaller
    {
        /// <summary>
        /// Asks once, then ends Repop, removes both shortcuts, the Run value and both registry
        /// keys. The saved data folder is deleted only after a second yes. Finally it deletes the
        /// program files next to this executable and leaves cmd.exe to delete the executable
        /// itself.
        /// </summary>
        public static void Run()
        {
            string title = "Repop Uninstall";
            if (MessageBox.Show("Remove Repop from this computer?", title, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
            {
                return;
            }
            // The folder holding the running executable, which is the install folder when it runs
            // as Uninstall.exe.
            string dir = Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath));
            Info.KillRunning();
            Info.TryDelete(Info.StartMenuLink);
            Info.TryDelete(Info.DesktopLink);
            try
            {
                // OpenSubKey returns null when the Run key is missing, hence the check.
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (run != null) { run.DeleteValue("Repop", false); }
                }
            }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Repop", false); }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Repop", false); }
            catch { }
            if (Directory.Exists(Info.DataDir))
            {
                if (MessageBox.Show("Also delete your saved tasks, settings and alarm sound?", title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try { Directory.Delete(Info.DataDir, true); }
                    catch { }
                }
            }
            Info.TryDelete(Path.Combine(dir, "Repop.exe"));
            Info.TryDelete(Path.Combine(dir, "README.md"));
            Info.TryDelete(Path.Combine(dir, "Uninstall.bat"));
            // Shown before cmd.exe starts, so that its 2 seconds begin as this process ends.
            MessageBox.Show("Repop was removed from your computer.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            try
            {
                string self = Path.GetFullPath(Application.ExecutablePath);
                // A running executable cannot delete itself, so cmd waits 2 seconds, deletes this
                // file, then removes the folder. rmdir without /s only succeeds on an empty
                // folder, so any other files keep it in place. The temp working directory keeps
                // cmd from holding the install folder open.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & del /f /q \"" + self + "\" & rmdir \"" + dir + "\"");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetTempPath();
                Process.Start(psi);
            }
            catch { }
        }
    }

    static class Program
    {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            // A failing SetProcessDPIAware call is ignored, and startup continues either way.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string preset = null;
            foreach (string a in args)
            {
                // The first uninstall switch returns at once. For "/dir=", the last one given wins
                // and surrounding quotes are trimmed, so /dir="C:\Apps\Repop" becomes
                // C:\Apps\Repop.
                if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) || a.Equals("-uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    Uninstaller.Run();
                    return;
                }
                if (a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase))
                {
                    preset = a.Substring(5).Trim('"');
                }
            }
            // The copy installed as Uninstall.exe behaves like the uninstaller
            if (Path.GetFileName(Application.ExecutablePath).Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase))
            {
                Uninstaller.Run();
                return;
            }

            // The Local\ prefix scopes the mutex to the current session. Waiting up to 5 seconds
            // lets an elevated restart start while the old window is still closing, and an
            // abandoned mutex is treated as acquired.
            using (Mutex mutex = new Mutex(false, @"Local\Repop.Setup"))
            {
                bool ok;
                try { ok = mutex.WaitOne(5000, false); }
                catch (AbandonedMutexException) { ok = true; }
                if (!ok)
                {
                    MessageBox.Show("Repop Setup is already running.", "Repop Setup");
                    return;
                }
                Application.Run(new Wizard(preset));
            }
        }
    }
}
