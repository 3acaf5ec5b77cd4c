// Stand-in for the Windows Script Host object model (the COM interop assembly
// Interop.IWshRuntimeLibrary), which does not exist off Windows. It holds only the members the
// installer calls. A shortcut is saved as plain text, one Name=value line for each of its
// properties, in place of the binary .lnk format.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshCollection
    {
        object Item(ref object index);
    }

    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        string Arguments { get; set; }
        void Save();
    }

    public interface WshShell
    {
        IWshCollection SpecialFolders { get; }
        object CreateShortcut(string pathLink);
    }

    public class WshShellClass : WshShell
    {
        public IWshCollection SpecialFolders
        {
            get { return new WshSpecialFolders(); }
        }

        // nothing is written before Save
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    internal class WshSpecialFolders : IWshCollection
    {
        // the all-users desktop is %PUBLIC%\Desktop, as on Windows
        public object Item(ref object index)
        {
            string publicFolder = Environment.GetEnvironmentVariable("PUBLIC");
            if (!"AllUsersDesktop".Equals(index) || string.IsNullOrEmpty(publicFolder))
            {
                throw new InvalidOperationException(string.Format("The special folder {0} is not known.", index));
            }
            return Path.Combine(publicFolder, "Desktop");
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string _path;

        public WshShortcut(string path)
        {
            _path = path;
        }

        public string TargetPath { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }
        public string Arguments { get; set; }

        // throws when the shortcut's folder does not exist
        public void Save()
        {
            File.WriteAllLines(_path, new string[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "Description=" + Description,
                "IconLocation=" + IconLocation
            });
        }
    }
}
