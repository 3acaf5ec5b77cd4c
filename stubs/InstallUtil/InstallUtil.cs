// Stand-in for the install host (InstallUtil.exe, or a setup package's custom action). Mono's own
// installutil passes no /name=value parameters to installers, its Installer base methods run no
// child installers, and its InstallContext(string, string[]) keeps the "/" in each key and
// lower-cases each value. So this host creates each [RunInstaller(true)] installer of the assembly
// itself, fills its Context.Parameters verbatim, and calls its methods directly.
//
// InstallUtil.exe [/u] [/name=value ...] <path to the installer assembly>
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallUtil
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: InstallUtil.exe [/u] [/name=value ...] <assembly>");
                return 1;
            }

            bool uninstall = false;
            InstallContext context = new InstallContext();
            for (int i = 0; i < args.Length - 1; i++)
            {
                string arg = args[i].Substring(1);
                int equals = arg.IndexOf('=');
                if (equals < 0)
                { uninstall |= arg == "u"; }
                else
                { context.Parameters[arg.Substring(0, equals)] = arg.Substring(equals + 1); }
            }

            Assembly assembly = Assembly.LoadFrom(args[args.Length - 1]);
            foreach (Type type in assembly.GetExportedTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (!typeof(Installer).IsAssignableFrom(type) || run == null || !run.RunInstaller)
                { continue; }

                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                Hashtable state = new Hashtable();
                try
                {
                    if (uninstall)
                    {
                        installer.Uninstall(state);
                        continue;
                    }
                    try
                    {
                        installer.Install(state);
                    }
                    catch (Exception exc)
                    {
                        Console.Error.WriteLine(exc.Message);
                        installer.Rollback(state);
                        return 1;
                    }
                    installer.Commit(state);
                }
                catch (Exception exc)
                {
                    Console.Error.WriteLine(exc.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
