// Stand-in for ASP.NET's aspnet_regiis.exe, which the setup starts from
// %SystemRoot%\Microsoft.NET\Framework\v2.0.50727: "-s W3SVC/1/ROOT/<vdir>" registers ASP.NET's
// script maps on that key of the IIS metabase (the directory stand-in's IIS:// entries, in the
// file its caller names with DIRECTORY_FILE). The build puts it under stubs/aspnet_regiis/bin,
// which runs give as SystemRoot.
using System;
using System.DirectoryServices;

class AspNetRegIis
{
    static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "-s")
        {
            Console.Error.WriteLine("Usage: aspnet_regiis -s <metabase path>");
            return 1;
        }
        string isapi = Environment.GetEnvironmentVariable("SystemRoot") + @"\Microsoft.NET\Framework\v2.0.50727\aspnet_isapi.dll";
        DirectoryEntry key = new DirectoryEntry("IIS://localhost/" + args[1]);
        key.Properties["ScriptMaps"].Value = Array.ConvertAll(new[] { ".aspx", ".asmx", ".ashx", ".axd", ".config" },
            extension => (object)(extension + "," + isapi + ",1,GET,HEAD,POST,DEBUG"));
        key.CommitChanges();
        Console.WriteLine("Script maps registered on " + args[1]);
        return 0;
    }
}
