using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace RepopSetup
{
    // Where Repop goes and what it leaves on the machine, shared by the wizard and the uninstaller.
    static class Info
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // Under the user's own profile, so installing there needs no administrator rights.
        public static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Repop"); }
        }

        // Repop keeps its tasks, settings and alarm sound here.
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Repop"); }
        }

        // Built from ApplicationData rather than SpecialFolder.Programs: it is the same folder on
        // Windows, and Mono gives an empty Programs folder.
        public static string StartMenuLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Repop.lnk"); }
        }

        public static string DesktopLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Repop.lnk"); }
        }

        // Install writes Software\Repop. Software\ClassPinner is left by Repop's former name.
        public static bool AlreadyInstalled
        {
            get
            {
                foreach (string name in new string[] { @"Software\Repop", @"Software\ClassPinner" })
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(name))
                    {
                        if (k != null) { return true; }
                    }
                }
                return false;
            }
        }

        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static Icon LoadIcon(Size size)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Repop.ico"))
            {
                return new Icon(s, size);
            }
        }

        // A running Repop.exe can't be overwritten or deleted, so it is ended first.
        public static void KillRunning()
        {
            Kill("Repop");
        }

        static void Kill(string name)
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try
                {
                    p.Kill();
                    // A few seconds at most, so a process that won't die doesn't hang Setup.
                    p.WaitForExit(3000);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        // ClassPinner's shortcuts, start-up entry and registry keys would otherwise stand beside
        // Repop's. Its data folder stays, since Repop keeps using the tasks and settings.
        public static void RemoveOldVersion()
        {
            Kill("ClassPinner");
            TryDelete(Path.Combine(Path.GetDirectoryName(StartMenuLink), "ClassPinner.lnk"));
            TryDelete(Path.Combine(Path.GetDirectoryName(DesktopLink), "ClassPinner.lnk"));
            try
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (run != null) { run.DeleteValue("ClassPinner", false); }
                }
            }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ClassPinner", false); }
            catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\ClassPinner", false); }
            catch { }
        }

        public static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch { }
        }

        // Writes the .lnk file itself in the Shell Link binary format ([MS-SHLLINK]), since Mono has
        // no COM for IShellLink. Windows reads such a file as it reads its own.
        public static void MakeShortcut(string link, string target, string workDir, string description)
        {
            // The desktop folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            byte[] path = Encoding.Default.GetBytes(target);
            // LocalBasePath follows the LinkInfo header (0x1C bytes) and the VolumeID (0x11 bytes).
            int basePath = 0x1C + 0x11;
            using (BinaryWriter w = new BinaryWriter(File.Create(link), Encoding.Unicode))
            {
                // ShellLinkHeader, 76 bytes
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x96); // HasLinkInfo | HasName | HasWorkingDir | IsUnicode
                w.Write(0); // FileAttributes
                w.Write(new byte[24]); // creation, access and write times
                w.Write(0); // FileSize
                w.Write(0); // IconIndex
                w.Write(1); // ShowCommand: a normal window
                w.Write((ushort)0); // HotKey
                w.Write(new byte[10]);

                // LinkInfo: its size, header size, VolumeIDAndLocalBasePath, then offsets from its start
                w.Write(basePath + path.Length + 2);
                w.Write(0x1C);
                w.Write(1);
                w.Write(0x1C);
                w.Write(basePath);
                w.Write(0);
                w.Write(basePath + path.Length + 1);
                // VolumeID: a fixed drive with no serial number and an empty label
                w.Write(0x11);
                w.Write(3);
                w.Write(0);
                w.Write(0x10);
                w.Write((byte)0);
                // LocalBasePath, then an empty CommonPathSuffix
                w.Write(path);
                w.Write((byte)0);
                w.Write((byte)0);

                // StringData: NAME_STRING, then WORKING_DIR
                foreach (string s in new string[] { description, workDir })
                {
                    w.Write((ushort)s.Length);
                    w.Write(s.ToCharArray());
                }
                // TerminalBlock
                w.Write(0);
            }
        }
    }
}
