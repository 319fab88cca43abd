// Stand-in for RemoteApp Manager on a Windows terminal server: it publishes RemoteApp programs
// into the TsAppAllowList registry keys (Mono's registry here) that the portal imports.
//   mono RemoteAppManager.exe <full address> <server port> <gateway> [name=path ...]
// writes DeploymentRDPSettings and replaces Applications with one key for each program.
using System;
using Microsoft.Win32;

class RemoteAppManager
{
    const string AllowList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Terminal Server\TsAppAllowList";

    static void Main(string[] args)
    {
        RegistryKey allowList = Registry.LocalMachine.CreateSubKey(AllowList);
        allowList.SetValue("DeploymentRDPSettings", "full address:s:" + args[0] + "\r\nserver port:i:" + args[1] +
            "\r\ngatewayhostname:s:" + args[2] + "\r\nscreen mode id:i:2\r\n");
        allowList.DeleteSubKeyTree("Applications", false);
        RegistryKey applications = allowList.CreateSubKey("Applications");
        for (int i = 3; i < args.Length; i++)
        {
            string name = args[i].Substring(0, args[i].IndexOf('=')), path = args[i].Substring(args[i].IndexOf('=') + 1);
            RegistryKey application = applications.CreateSubKey(name);
            application.SetValue("Name", name);
            application.SetValue("Path", path);
            application.SetValue("ShortPath", path);
            application.SetValue("IconPath", path);
            application.SetValue("ShowInTSWA", 1, RegistryValueKind.DWord);
            application.Close();
            Console.WriteLine("Published " + name + ": " + path);
        }
        applications.Close();
        allowList.Close();
    }
}
