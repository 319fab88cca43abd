// Does the setup runner's part for the custom actions, which Mono's installutil cannot:
//   mono SetupExample.exe install /targetsite=/LM/W3SVC/1 /targetvdir=VAPortal /targetdir=... ...
//   mono SetupExample.exe uninstall /targetdir=... /programMenuFolder=...
// install runs Install, then Commit with the same saved state.
using System;
using System.Collections;
using System.Configuration.Install;

class SetupExample
{
    static int Main(string[] args)
    {
        InstallerCustomActions.InstallerCustomActions installer = new InstallerCustomActions.InstallerCustomActions();
        // "/name=value" as the setup runner gives them (Mono's InstallContext would lower their case).
        installer.Context = new InstallContext();
        for (int i = 1; i < args.Length; i++)
            installer.Context.Parameters[args[i].Substring(1, args[i].IndexOf('=') - 1)] = args[i].Substring(args[i].IndexOf('=') + 1);
        IDictionary savedState = new Hashtable();
        try
        {
            if (args[0] == "uninstall")
                installer.Uninstall(savedState);
            else
            {
                installer.Install(savedState);
                installer.Commit(savedState);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
        Console.WriteLine(args[0] + " done");
        return 0;
    }
}
