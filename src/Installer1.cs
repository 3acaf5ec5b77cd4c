/*
 * Custom installer actions for a setup package. Install creates optional desktop and Quick Launch
 * shortcuts to the application executable and to an exported-data folder. Commit sets a machine
 * environment variable, may open release notes, may launch a USB driver installer and may copy
 * manuals from a mounted drive. Rollback and Uninstall remove the shortcuts by name. Install
 * writes the target and data folders into the state dictionary and Commit reads them back from
 * savedState, so Install must run first on that dictionary; a missing required parameter throws,
 * while other failures show a message box and setup goes on.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Configuration.Install;
using IWshRuntimeLibrary;
using System.Security.Principal;

namespace InstallerClass
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class Installer1 : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Cache for ShortcutName; it stays null until that property is first read.
        /// </summary>
        private string _name;
        /// <summary>
        /// Cache for ShortcutDescription, filled lazily from ShortcutName.
        /// </summary>
        private string _description;

        /// <summary>
        /// The per-user Quick Launch folder under the roaming application data folder, built by
        /// plain concatenation, such as "...\AppData\Roaming" plus the fixed suffix.
        /// </summary>
        private string QuickLaunchFolder
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Internet Explorer\\Quick Launch";
            }
        }

        private string ShortcutName
        {
            get
            {
                // Read once from the "shortcut" parameter and then reused. The parameter is
                // required: a missing key gives null and ToString throws. DeleteShortcuts reads it
                // too, so Rollback and Uninstall also depend on it.
                if (_name == null)
                { _name = Context.Parameters["shortcut"].ToString(); }
                return _name;
            }
        }

        private string ShortcutDescription
        {
            get
            {
                // Derived from the name; a name of "Viewer" gives "Launch Viewer".
                if (_description == null)
                { _description = "Launch " + ShortcutName; }
                return _description;
            }
        }

        // Constructor
        public Installer1() : base()
        {
            InitializeComponent();
        }

        // Overriden methods
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
            public override void Install(IDictionary stateSaver)
        {

            // Saves path, datafolder and exe before any option is checked, so Commit can later
            // read TargetDir and DataDir from savedState. Each of these three parameters must
            // exist, or ToString throws.
            base.Install(stateSaver);
            stateSaver.Add("TargetDir", Context.Parameters["path"].ToString());
            stateSaver.Add("DataDir", Context.Parameters["datafolder"].ToString());
            stateSaver.Add("ExeName", Context.Parameters["exe"].ToString());

            // All five option flags are required up front. A missing one throws before any
            // shortcut is made, which fails the install.
            if (!Context.Parameters.ContainsKey("ALLUSERS"))
            {
                throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "ALLUSERS", this.GetType()));
            }
            if (!Context.Parameters.ContainsKey("WS_DESKTOP_SHORTCUT"))
            {
                throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "WS_DESKTOP_SHORTCUT", this.GetType()));
            }
            if (!Context.Parameters.ContainsKey("WS_QUICKLAUNCH_SHORTCUT"))
            {
                throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "WS_QUICKLAUNCH_SHORTCUT", this.GetType()));
            }
            if (!Context.Parameters.ContainsKey("EXP_DESKTOP_SHORTCUT"))
            {
                throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "EXP_DESKTOP_SHORTCUT", this.GetType()));
            }
            if (!Context.Parameters.ContainsKey("EXP_QUICKLAUNCH_SHORTCUT"))
            {
                throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "EXP_QUICKLAUNCH_SHORTCUT", this.GetType()));
            }

            // An option is on when its value is non-empty, so "1" gives true and "" gives false;
            // having the key is not enough.
            bool createAllUsers = (Context.Parameters["ALLUSERS"] != string.Empty);
            bool createWSDesktop = (Context.Parameters["WS_DESKTOP_SHORTCUT"] != string.Empty);
            bool createWSQuickLaunch = (Context.Parameters["WS_QUICKLAUNCH_SHORTCUT"] != string.Empty);
            bool createEXPDesktop = (Context.Parameters["EXP_DESKTOP_SHORTCUT"] != string.Empty);
            bool createEXPQuickLaunch = (Context.Parameters["EXP_QUICKLAUNCH_SHORTCUT"] != string.Empty);

            // Plain concatenation with no separator, so path must end with a backslash: "C:\App\"
            // plus "app.exe" gives "C:\App\app.exe".
            string target = Context.Parameters["path"].ToString() + Context.Parameters["exe"].ToString();
            
            // create Win-Situ shortcuts only if specified during install
            if (createWSDesktop)
            {
                // Stays null unless the all-users desktop lookup succeeds; null then selects the
                // current user's desktop below.
                string folder = null;
                // create shortcuts can fail if running limited user accounts.
                if (createAllUsers)
                {
                    try
                    {
                        object sf = "AllUsersDesktop";
                        WshShell _shell = new WshShellClass();
                        // Asks Windows Script Host for the all-users desktop path. Any failure is
                        // reported in a message box and leaves folder null.
                        folder = _shell.SpecialFolders.Item(ref sf).ToString();
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(string.Format("The Win-Situ desktop shortcut could not be created.\n\n{0}", exc.ToString()),
                        "Create Shortcut",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                    }
                }

                // This fallback also covers the per-user case, so one shortcut is still attempted
                // after an all-users lookup fails.
                if (folder == null)
                { folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }

                CreateWSShortcut(folder, ShortcutName, target, ShortcutDescription);

            }
            // Quick Launch is always per-user; the all-users flag does not affect it.
            if (createWSQuickLaunch)
            { CreateWSShortcut(QuickLaunchFolder, ShortcutName, target, ShortcutDescription);}

            // create Exported Data folder shortcuts if specified during install
            target = Context.Parameters["datafolder"].ToString() + "WinSitu Data\\Exported Data";

            // Uses the same folder choice as the application shortcut, but this link opens the
            // exported-data folder built above from datafolder, which again needs a trailing
            // separator.
            if (createEXPDesktop)
            {
                string folder = null;
                // create shortcuts can fail if running limited user accounts.
                if (createAllUsers)
                {
                    try
                    {
                        object sf = "AllUsersDesktop";
                        WshShell _shell = new WshShellClass();
                        folder = _shell.SpecialFolders.Item(ref sf).ToString();
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(string.Format("The Exported Data folder desktop shortcut could not be created.\n\n{0}", exc.ToString()),
                        "Create Shortcut",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                    }
                }

                if (folder == null)
                { folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }

                CreateEXPShortcut(folder, "Win-Situ 5 Exported Data", target, "Open Exported Data folder");

            }
            if (createEXPQuickLaunch)
            { CreateEXPShortcut(QuickLaunchFolder, "Win-Situ 5 Exported Data", target, "Open Exported Data folder");}
        }
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
            public override void Commit(IDictionary savedState)
        {
            // The base framework step runs before the custom steps.
            base.Commit(savedState);

            // Make hidden device drivers show in device manager
            Environment.SetEnvironmentVariable("devmgr_show_nonpresent_devices", "1", EnvironmentVariableTarget.Machine);
            
            // The environment variable is already written at machine level before this check, so
            // it stays set even if VIEW_NOTES is missing and Commit throws here.
            if (!Context.Parameters.ContainsKey("VIEW_NOTES"))
            {
                throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "VIEW_NOTES", this.GetType()));
            }

            bool viewNotes = (Context.Parameters["VIEW_NOTES"] != string.Empty);
            if (viewNotes)
            {
                // open release notes
                try
                {
                    // Process.Start opens the .htm with whatever handler is registered for it.
                    // A missing file or handler is turned into a message, and Commit goes on.
                    string path = Path.Combine(savedState["TargetDir"].ToString(), "ReleaseNotes.htm");
                    System.Diagnostics.Process.Start(path);
                }
                catch (Exception exc)
                {
                    MessageBox.Show(string.Format("The Release Notes could not be opened.\n\n{0}", exc.ToString()),
                    "Release Notes",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
                }
            }

            // Checked only after the release notes step, so a missing INSTALL_DRIVERS throws after
            // the notes may already have been opened.
            if (!Context.Parameters.ContainsKey("INSTALL_DRIVERS"))
            {
                throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "INSTALL_DRIVERS", this.GetType()));
            }

            bool installDrivers = (Context.Parameters["INSTALL_DRIVERS"] != string.Empty);
            if (installDrivers)
            {
                // install USB drivers
                try
                {

                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    // The driver folder sits under the saved target directory. cmd.exe runs with
                    // it as the working directory, so the bare DPInst.exe name resolves there.
                    processInfo.WorkingDirectory = Path.Combine(savedState["TargetDir"].ToString(), "USBDriversC");
                    processInfo.FileName = "cmd.exe";
                    processInfo.Arguments = "/C DPInst.exe /LM /A /SE";
                    Process driverscript = new Process();
                    driverscript.StartInfo = processInfo;
                    // Start returns without waiting, so Commit carries on while the driver program
                    // runs. Only a failure to launch reaches the catch.
                    driverscript.Start();
                }
                catch (Exception exc)
                {
                    MessageBox.Show(string.Format("The USB driver installation program could not be launched.\n\n{0}", exc.ToString()),
                    "USB Driver Install",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
                }
            }

            // look for installation manuals
            DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
            // Holds the last path tried. It is used only when foundManuals is true, and then it
            // names the folder on the matching drive.
            string sourcePath = "";
            bool foundManuals = false;
            // look for drive where the In-situ install CD is temporarily mounted
            for (int i = 0; i < drives.Length; i++)
            {
                // DriveInfo.Name is the drive root with its backslash, such as "E:\", so the fixed
                // relative path is appended directly. Drives are tried in the order returned, and
                // the first match wins.
                sourcePath = drives[i].Name + "CalmeZa\\Resources\\Literature";
                // Directory.Exists returns false rather than throwing for empty or not-ready
                // drives, so those drives do not stop the scan.
                if (Directory.Exists(sourcePath))
                {
                    foundManuals = true;
                    break;
                }
            }
            // ask user whether or not to install manuals
            if (foundManuals)
            {
                // DefaultDesktopOnly shows the box on the active desktop. The manuals are copied
                // only when the answer is Yes.
                DialogResult answer = MessageBox.Show("Do you want to install the In-situ manuals from the CD?",
                "Install Manuals",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                if (answer == DialogResult.Yes)
                {
                    // DataDir comes from the state saved by Install. A fixed subpath is appended
                    // here, and InstallManuals adds a further folder for each category.
                    string manDir = savedState["DataDir"].ToString() + "\\WinSitu Data\\Manuals";
                    InstallManuals(sourcePath, manDir);
                    // Shown after every attempt, because CopyFiles reports its own failures in a
                    // message box and does not throw.
                    MessageBox.Show("Installation of Manuals is complete.",
                        "Manuals",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                }
            }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
            public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);

            // Deletes shortcuts by fixed name from every possible location, whatever Install
            // actually created.
            DeleteShortcuts();
        }
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
            public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            // Same cleanup as Rollback; ShortcutName is read from this phase's parameters.
            DeleteShortcuts();
        }

        // Create shortcut using Windows Script Host
        private void CreateWSShortcut(string folder, string name, string target, string description)
        {
            // Builds "<folder>\<name>.lnk" and saves a link whose TargetPath is the given target.
            // Errors are shown rather than thrown, so Install continues.
            string shortcutURI = Path.Combine(folder, name + ".lnk");

            try
            {
                WshShell myShell = new WshShellClass();
                IWshShortcut myShortcut;

                // CreateShortcut only prepares the object; nothing is written to disk until Save.
                myShortcut = (IWshShortcut)myShell.CreateShortcut(shortcutURI);
                myShortcut.TargetPath = target;
                myShortcut.Description = description;
                myShortcut.Save();
            }
            catch (Exception exc)
            {                
                MessageBox.Show(string.Format("The shortcut \"{0}\" could not be created.\n\n{1}", shortcutURI, exc.ToString()),
                "Create Shortcut",
                MessageBoxButtons.OK,
                MessageBoxIcon.Asterisk);
            }
        }
        // Create Exported Data shortcut using Windows Explorer
        private void CreateEXPShortcut(string folder, string name, string target, string description)
        {
            // Unlike CreateWSShortcut, this link runs explorer.exe and passes the folder as its
            // argument, with an icon taken from shell32.dll.
            string shortcutURI = Path.Combine(folder, name + ".lnk");

            try
            {
                WshShell myShell = new WshShellClass();
                IWshShortcut myShortcut;

                myShortcut = (IWshShortcut)myShell.CreateShortcut(shortcutURI);
                myShortcut.TargetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                myShortcut.Description = description;
                // The ",3" suffix selects icon index 3 within shell32.dll.
                myShortcut.IconLocation = Path.Combine(Environment.SystemDirectory, "shell32.dll") + ",3";
                myShortcut.Arguments = target;
                myShortcut.Save();
            }
            catch (Exception exc)
            {
                MessageBox.Show(string.Format("The shortcut \"{0}\" could not be created.\n\n{1}", shortcutURI, exc.ToString()),
                "Create Shortcut",
                MessageBoxButtons.OK,
                MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Tries the all-users desktop, then the current user's desktop and Quick Launch, for both
        /// shortcut names.
        /// </summary>
        private void DeleteShortcuts()
        {
            // delete all users shortcuts
            try
            {
                // Any failure in this block, including the folder lookup, is swallowed so that the
                // per-user deletions below still run.
                object sfallusers = "AllUsersDesktop";
                WshShell _shellallusers = new WshShellClass();
                string folderallusers = _shellallusers.SpecialFolders.Item(ref sfallusers).ToString();
                DeleteShortcut(folderallusers, ShortcutName);
                DeleteShortcut(folderallusers, "Win-Situ 5 Exported Data");
            }
            catch 
            { }

            // delete other shortcuts
            DeleteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);
            DeleteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Win-Situ 5 Exported Data");
            DeleteShortcut(QuickLaunchFolder, ShortcutName);
            DeleteShortcut(QuickLaunchFolder, "Win-Situ 5 Exported Data");
        }

        private void DeleteShortcut(string folder, string name)
        {
            string shortcutURI = Path.Combine(folder, name + ".lnk");

            // Check to see if the shortcut exists, if it does, delete it
            FileInfo objFile = new FileInfo(shortcutURI);
            // An absent shortcut is skipped silently; only a failed delete shows a message.
            if (objFile.Exists)
            {
                try
                {
                    objFile.Delete();
                }
                catch (Exception exc)
                {
                    MessageBox.Show(string.Format("The shortcut \"{0}\" could not be deleted.\n\n{1}", shortcutURI, exc.ToString()),
                    "Delete Shortcut",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
                }
            }
        }

        /// <summary>
        /// Copies six fixed categories, each as a separate folder copy. A category missing from the
        /// source is skipped by CopyFiles.
        /// </summary>
        private void InstallManuals(string sourceDir, string manDir)
        {
            string sourceDirLit = sourceDir + "\\Manuals";
            string targetDirLit = manDir + "\\Manuals";
            CopyFiles(sourceDirLit, targetDirLit);

            sourceDirLit = sourceDir + "\\TechnicalNotes\\Communications and Software";
            targetDirLit = manDir + "\\TechnicalNotes\\Communications and Software";
            CopyFiles(sourceDirLit, targetDirLit);

            sourceDirLit = sourceDir + "\\TechnicalNotes\\Water Level";
            targetDirLit = manDir + "\\TechnicalNotes\\Water Level";
            CopyFiles(sourceDirLit, targetDirLit);

            sourceDirLit = sourceDir + "\\TechnicalNotes\\Water Quality";
            targetDirLit = manDir + "\\TechnicalNotes\\Water Quality";
            CopyFiles(sourceDirLit, targetDirLit);

            sourceDirLit = sourceDir + "\\TechnicalNotes\\White Papers";
            targetDirLit = manDir + "\\TechnicalNotes\\White Papers";
            CopyFiles(sourceDirLit, targetDirLit);

            sourceDirLit = sourceDir + "\\QuickStartGuides";
            targetDirLit = manDir + "\\QuickStartGuides";
            CopyFiles(sourceDirLit, targetDirLit);
        }

        /// <summary>
        /// Copies only the top-level files of sourceDir into targetDir and replaces any existing
        /// ones; subfolders are not copied.
        /// </summary>
        private void CopyFiles(string sourceDir, string targetDir)
        {
            string[] files;
            string file;
            string destFile = "";
            try
            {
                // A missing source folder does nothing, and no target folder is created.
                if (Directory.Exists(sourceDir))
                {
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }

                    files = Directory.GetFiles(sourceDir);
                    foreach (string oldfile in files)
                    {
                        file = Path.GetFileName(oldfile);
                        destFile = Path.Combine(targetDir, file);
                        // An existing copy gets Normal attributes first, because File.Delete
                        // throws on a read-only file.
                        if (System.IO.File.Exists(destFile))
                        {
                            System.IO.File.SetAttributes(destFile, System.IO.FileAttributes.Normal);
                            System.IO.File.Delete(destFile);
                        }
                        System.IO.File.Copy(oldfile, destFile, true);
                        // A copied file keeps the source's attributes, so a read-only source would
                        // give a read-only copy; this clears that.
                        System.IO.File.SetAttributes(destFile, System.IO.FileAttributes.Normal);
                    }
                }
            }
            catch (Exception exc)
            {
                // The first failure ends the whole folder copy. destFile names the file being
                // copied at that point, or is empty if the failure came before the loop.
                MessageBox.Show(string.Format("The file \"{0}\" could not be copied.\n\n{1}", destFile, exc.ToString()),
                "Install Manuals",
                MessageBoxButtons.OK,
                MessageBoxIcon.Asterisk);
            }
        }
    }
}
