/*
 * Drives Installer1 directly through Install, Commit, Uninstall and Rollback, with each folder it
 * writes to placed under a random temporary root. The constructor points environment variables at
 * that root and puts the stubs folder first on PATH. Each test builds an installer through
 * NewInstaller, runs it, and inspects the files left behind. Shortcuts are read back as Name=value
 * lines, small shell scripts stand in for the programs Commit launches, and Answer clicks through
 * any message boxes. Dispose removes the root and the CD folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace InstallerClass.Tests
{
    // the tests share environment variables and the install CD's folder, so they stay in one class,
    // which xunit runs one test at a time
    public class Installer1Tests : IDisposable
    {
        /// <summary>
        /// An absolute folder outside _root, so Dispose deletes it separately; only the manuals
        /// test creates it.
        /// </summary>
        private const string CdFolder = "/CalmeZa";
        private const string Program = "Test Program";

        /// <summary>
        /// xunit builds a new instance for each test, so every test starts with empty folders.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _desktop;
        private readonly string _quickLaunch;
        private readonly string _public;
        private readonly string _path;
        private readonly string _data;

        public Installer1Tests()
        {
            _desktop = Folder("desktop");
            _quickLaunch = Folder("config/Microsoft/Internet Explorer/Quick Launch");
            // The folder public/Desktop is created but its parent is kept, because PUBLIC must
            // name the folder that contains Desktop, as WshSpecialFolders.Item combines it.
            _public = Path.GetDirectoryName(Folder("public/Desktop"));
            // The trailing slash lets tests build expected paths by concatenation, as in _path +
            // "Program.exe".
            _path = Folder("app") + "/";
            _data = Folder("data") + "/";
            // These redirect the user's desktop and config folders into _root, so the shortcuts
            // expected in _desktop and _quickLaunch land there.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", _desktop);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
            // Environment variables are process-wide, so PUBLIC is cleared for every test; the
            // all-users desktop is then unknown unless a test sets it.
            Environment.SetEnvironmentVariable("PUBLIC", null);

            // stubs/cmd.exe stands in for the command interpreter
            string top = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary's folder until one contains stubs. TrimEnd is needed
            // because BaseDirectory may end in '/', and GetDirectoryName("/a/b/") gives "/a/b",
            // which would not move up.
            while (!Directory.Exists(Path.Combine(top, "stubs")))
            { top = Path.GetDirectoryName(top.TrimEnd('/')); }
            string stubs = Path.Combine(top, "stubs");
            string path = Environment.GetEnvironmentVariable("PATH");
            // The constructor runs once per test, so the prefix is added only if it is not already
            // there.
            if (!path.StartsWith(stubs + ":"))
            { Environment.SetEnvironmentVariable("PATH", stubs + ":" + path); }
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            if (Directory.Exists(CdFolder))
            { Directory.Delete(CdFolder, true); }
        }

        [Fact]
        public void ProgramShortcutsOnTheDesktopAndInQuickLaunch()
        {
            Hashtable state = Install("WS_DESKTOP_SHORTCUT=1", "WS_QUICKLAUNCH_SHORTCUT=1");

            foreach (string folder in new[] { _desktop, _quickLaunch })
            {
                Dictionary<string, string> shortcut = Shortcut(Path.Combine(folder, Program + ".lnk"));
                Assert.Equal(_path + "Program.exe", shortcut["TargetPath"]);
                Assert.Equal("Launch " + Program, shortcut["Description"]);
            }
            // Shortcuts searches all of _root, so a count of two shows that nothing was written
            // anywhere else.
            Assert.Equal(2, Shortcuts().Length);
            Assert.Equal(_path, state["TargetDir"]);
            Assert.Equal(_data, state["DataDir"]);
            Assert.Equal("Program.exe", state["ExeName"]);
        }

        [Fact]
        public void ExportedDataShortcutsOpenTheDataFolderInExplorer()
        {
            Install("EXP_DESKTOP_SHORTCUT=1", "EXP_QUICKLAUNCH_SHORTCUT=1");

            foreach (string folder in new[] { _desktop, _quickLaunch })
            {
                // Only the name's ending is fixed, so the single match is looked up.
                Dictionary<string, string> shortcut = Shortcut(Directory.GetFiles(folder, "*Exported Data.lnk").Single());
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), shortcut["TargetPath"]);
                Assert.StartsWith(_data, shortcut["Arguments"]);
                Assert.EndsWith("\\Exported Data", shortcut["Arguments"]);
                // The icon is picked by index 3 inside shell32.dll.
                Assert.Equal(Path.Combine(Environment.SystemDirectory, "shell32.dll") + ",3", shortcut["IconLocation"]);
                Assert.Equal("Open Exported Data folder", shortcut["Description"]);
            }
            Assert.Equal(2, Shortcuts().Length);
        }

        [Fact]
        public void AllUsersShortcutsGoToThePublicDesktopOrFallBackToTheUsers()
        {
            Environment.SetEnvironmentVariable("PUBLIC", _public);
            Install("ALLUSERS=1", "WS_DESKTOP_SHORTCUT=1", "EXP_DESKTOP_SHORTCUT=1");
            Assert.Equal(2, Directory.GetFiles(Path.Combine(_public, "Desktop"), "*.lnk").Length);
            Assert.Empty(Directory.GetFiles(_desktop));

            // with no all-users desktop the user is told, and the user's desktop is used
            Environment.SetEnvironmentVariable("PUBLIC", null);
            // With ALLUSERS set and no PUBLIC, one box captioned "Create Shortcut" appears before
            // the user's desktop is used.
            Assert.Equal(new[] { "Create Shortcut" }, Answer(DialogResult.OK, () => Install("ALLUSERS=1", "WS_DESKTOP_SHORTCUT=1")));
            Assert.True(File.Exists(Path.Combine(_desktop, Program + ".lnk")));
        }

        [Fact]
        public void EmptyOptionsMakeNoShortcutAndAMissingOneThrows()
        {
            // Every option is empty here, so Install creates nothing.
            Install();
            Assert.Empty(Shortcuts());

            // The bare name removes the parameter entirely; the shortcut already asked for must
            // not survive the failure.
            Exception exc = Assert.Throws<Exception>(() => Install("WS_DESKTOP_SHORTCUT=1", "EXP_QUICKLAUNCH_SHORTCUT"));
            Assert.Contains("EXP_QUICKLAUNCH_SHORTCUT", exc.Message);
            Assert.Empty(Shortcuts());
        }

        [Fact]
        public void CommitLaunchesTheUsbDriverInstaller()
        {
            string output = DriverRecorder();

            InstallAndCommit("INSTALL_DRIVERS=1");

            // The recorder writes "$PWD $*", so this checks both that the driver installer runs
            // from _path + "USBDriversC" and that it gets /LM /A /SE.
            Assert.Equal(_path + "USBDriversC /LM /A /SE", WaitFor(output));
        }

        [Fact]
        public void CommitOpensTheReleaseNotesOrSaysWhyNotAndGoesOn()
        {
            string notes = Path.Combine(_root, "notes.out");
            // The notes file is an executable script that records its own path ($0), so opening it
            // proves which file was opened.
            Script(_path + "ReleaseNotes.htm", "echo \"$0\" > '" + notes + "'");
            InstallAndCommit("VIEW_NOTES=1");
            Assert.Equal(_path + "ReleaseNotes.htm", WaitFor(notes));

            File.Delete(_path + "ReleaseNotes.htm");
            string output = DriverRecorder();
            // With the notes missing, one "Release Notes" box is shown and Commit still goes on to
            // the driver installer.
            Assert.Equal(new[] { "Release Notes" }, Answer(DialogResult.OK, () => InstallAndCommit("VIEW_NOTES=1", "INSTALL_DRIVERS=1")));
            Assert.NotEmpty(WaitFor(output));
        }

        [Fact]
        public void CommitCopiesTheManualsFromTheCdWhenAsked()
        {
            string literature = Path.Combine(CdFolder, "Resources", "Literature");
            string guide = Path.Combine(literature, "Manuals", "Guide.pdf");
            string note = Path.Combine(literature, "TechnicalNotes", "Water Level", "Note.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(guide));
            Directory.CreateDirectory(Path.GetDirectoryName(note));
            File.WriteAllText(guide, "guide");
            File.WriteAllText(note, "note");
            // The source is read-only so the test can check that the copy does not keep that
            // attribute.
            File.SetAttributes(guide, FileAttributes.ReadOnly);

            // Answering No to "Install Manuals" must leave the data folder empty.
            Assert.Equal(new[] { "Install Manuals" }, Answer(DialogResult.No, () => InstallAndCommit()));
            Assert.Empty(Directory.GetFileSystemEntries(_data));

            Assert.Equal(new[] { "Install Manuals", "Manuals" }, Answer(DialogResult.Yes, () => InstallAndCommit()));
            // The copy lands in one subfolder of _data whose name the test does not fix; the
            // Literature tree is copied into its Manuals folder, hence Manuals/Manuals/Guide.pdf.
            string manuals = Path.Combine(Directory.GetDirectories(_data).Single(), "Manuals");
            string copy = Path.Combine(manuals, "Manuals", "Guide.pdf");
            Assert.Equal("guide", File.ReadAllText(copy));
            Assert.Equal("note", File.ReadAllText(Path.Combine(manuals, "TechnicalNotes", "Water Level", "Note.pdf")));
            Assert.False(File.GetAttributes(copy).HasFlag(FileAttributes.ReadOnly));

            // a read-only copy left by an earlier run is replaced
            File.WriteAllText(copy, "stale");
            File.SetAttributes(copy, FileAttributes.ReadOnly);
            Assert.Equal(new[] { "Install Manuals", "Manuals" }, Answer(DialogResult.Yes, () => InstallAndCommit()));
            Assert.Equal("guide", File.ReadAllText(copy));
            Assert.False(File.GetAttributes(copy).HasFlag(FileAttributes.ReadOnly));

            // with no CD there is no question
            Directory.Delete(CdFolder, true);
            Assert.Empty(Answer(DialogResult.Yes, () => InstallAndCommit()));
        }

        [Fact]
        public void CommitThrowsOnAMissingParameter()
        {
            // Each commit option is removed in turn, and the message must name the missing one.
            foreach (string name in new[] { "VIEW_NOTES", "INSTALL_DRIVERS" })
            {
                Exception exc = Assert.Throws<Exception>(() => InstallAndCommit(name));
                Assert.Contains(name, exc.Message);
            }
        }

        [Fact]
        public void UninstallRemovesTheShortcutsFromEveryPlace()
        {
            Environment.SetEnvironmentVariable("PUBLIC", _public);
            string[] all = { "WS_DESKTOP_SHORTCUT=1", "WS_QUICKLAUNCH_SHORTCUT=1", "EXP_DESKTOP_SHORTCUT=1", "EXP_QUICKLAUNCH_SHORTCUT=1" };
            Install(all.Concat(new[] { "ALLUSERS=1" }).ToArray());
            Install(all);
            // Six files: with ALLUSERS the two desktop shortcuts go to the public desktop and the
            // two Quick Launch ones to _quickLaunch, then the second run adds two to _desktop and
            // rewrites the same two Quick Launch files.
            Assert.Equal(6, Shortcuts().Length);

            // A fresh installer and an empty state mean removal cannot rely on anything Install
            // recorded.
            NewInstaller().Uninstall(new Hashtable());
            Assert.Empty(Shortcuts());

            // absent shortcuts are skipped with no message
            Assert.Empty(Answer(DialogResult.OK, () => NewInstaller().Uninstall(new Hashtable())));
        }

        [Fact]
        public void RollbackRemovesTheShortcuts()
        {
            Install("WS_DESKTOP_SHORTCUT=1", "EXP_QUICKLAUNCH_SHORTCUT=1");

            NewInstaller().Rollback(new Hashtable());

            Assert.Empty(Shortcuts());
        }

        // every parameter is given, the options empty, unless a setting says "NAME=value", or
        // "NAME" alone to leave it out
        private Installer1 NewInstaller(params string[] settings)
        {
            // Parameters are looked up under exactly these keys, lower-case for paths and
            // upper-case for options.
            InstallContext context = new InstallContext();
            context.Parameters["path"] = _path;
            context.Parameters["datafolder"] = _data;
            context.Parameters["exe"] = "Program.exe";
            context.Parameters["shortcut"] = Program;
            foreach (string name in new[] { "ALLUSERS", "WS_DESKTOP_SHORTCUT", "WS_QUICKLAUNCH_SHORTCUT", "EXP_DESKTOP_SHORTCUT", "EXP_QUICKLAUNCH_SHORTCUT", "VIEW_NOTES", "INSTALL_DRIVERS" })
            { context.Parameters[name] = ""; }
            foreach (string setting in settings)
            {
                string[] pair = setting.Split('=');
                if (pair.Length == 1)
                { context.Parameters.Remove(pair[0]); }
                else
                { context.Parameters[pair[0]] = pair[1]; }
            }
            Installer1 installer = new Installer1();
            installer.Context = context;
            return installer;
        }

        private Hashtable Install(params string[] settings)
        {
            Hashtable state = new Hashtable();
            NewInstaller(settings).Install(state);
            return state;
        }

        // Install then Commit on the same state, as the host does
        private void InstallAndCommit(params string[] settings)
        {
            Installer1 installer = NewInstaller(settings);
            Hashtable state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
        }

        // answers each message box that the action shows and returns their captions
        private static List<string> Answer(DialogResult answer, Action action)
        {
            List<string> captions = new List<string>();
            Form answered = null;
            // A Windows Forms timer ticks on the message loop that a modal message box runs, so it
            // fires while the box is open.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += (sender, e) =>
            {
                // A box is handled only once: answered remembers the last form, so a form that
                // stays open between ticks is not counted twice.
                if (Application.OpenForms.Count > 0 && Application.OpenForms[0] != answered)
                {
                    answered = Application.OpenForms[0];
                    captions.Add(answered.Text);
                    // Setting DialogResult on a modal form closes it with that answer.
                    answered.DialogResult = answer;
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                // Disposed in finally so the timer stops even when the action throws.
                timer.Dispose();
            }
            return captions;
        }

        private string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        }

        private string[] Shortcuts()
        {
            // Recursive, so shortcuts on the public desktop, the user's desktop and Quick Launch
            // are all found.
            return Directory.GetFiles(_root, "*.lnk", SearchOption.AllDirectories);
        }

        private static Dictionary<string, string> Shortcut(string file)
        {
            // Splits at the first '=', so a value that itself contains '=' is kept whole.
            return File.ReadAllLines(file).ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
        }

        // a DPInst.exe in the install folder that records its folder and arguments
        private string DriverRecorder()
        {
            string output = Path.Combine(_root, "dpinst.out");
            Directory.CreateDirectory(_path + "USBDriversC");
            // Named DPInst.exe so the installer starts it in place of the real driver installer.
            Script(_path + "USBDriversC/DPInst.exe", "echo \"$PWD $*\" > '" + output + "'");
            return output;
        }

        private static void Script(string file, string command)
        {
            File.WriteAllText(file, "#!/bin/sh\n" + command + "\n");
            // Waiting for chmod ensures the script is executable before anything tries to start
            // it.
            Process.Start("chmod", "+x '" + file + "'").WaitForExit();
        }

        // a started program is not waited on, so its output is polled for
        private static string WaitFor(string file)
        {
            // Polls up to 50 times at 100 ms, about 5 seconds, and waits for content because the
            // file can exist before echo has written to it.
            for (int i = 0; i < 50 && !(File.Exists(file) && File.ReadAllText(file).Length > 0); i++)
            { Thread.Sleep(100); }
            // echo ends with a newline, which is trimmed before comparing.
            return File.ReadAllText(file).TrimEnd('\n');
        }
    }
}
