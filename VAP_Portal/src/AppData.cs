/*
 * Holds one application or folder entry: its names, paths, icon, and the host, port and gateway
 * used to reach it. Both constructors set Prog_type to FILE and Prog_id and Parent_id to 0. Only
 * the parameterless one picks a default icon and resolves the local machine's address.
 */
using System;

namespace VAP_Portal
{
    public class AppData
    {
        public String Prog_name { get; set; }
        public String Name { get; set; }
        public String Path { get; set; }
        public String IconPath { get; set; }
        public String ShortPath { get; set; }
        public Boolean ShowInTSWA { get; set; }
        public String Host { get; set; }
        public String Port { get; set; }
        public String Gateway { get; set; }

        public int Prog_id { get; set; }
        public int Parent_id { get; set; }
        public string Prog_type { get; set; }

        public AppData()
        {
            this.Port = "3389";
            this.Prog_id = 0;
            this.Prog_type = "FILE";
            this.Parent_id = 0;
            this.IconPath = AppDomain.CurrentDomain.BaseDirectory + "icons\\folder.ico";
            
            
            try
            {
                this.Host = Array.Find(System.Net.Dns.GetHostAddresses(""), a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a)).ToString();   
            }
            catch (Exception)
            {
                this.Host = "127.0.0.1";
            }
            
            
        }

        /// <summary>
        /// Leaves ShowInTSWA false and takes IconPath exactly as given, without the default folder
        /// icon.
        /// </summary>
        public AppData(String Prog_name, String Name, String Path, String IconPath, String ShortPath, String Host, String Port, String Gateway)
        {
            this.Prog_name = Prog_name;
            this.Name = Name;
            this.Path = Path;
            this.IconPath = IconPath;
            this.ShortPath = ShortPath;
            this.Host = Host;
            this.Port = Port;
            this.Gateway = Gateway;
            this.Prog_id = 0;
            this.Prog_type = "FILE";
            this.Parent_id = 0;
        }

        /// <summary>
        /// Joins only seven fields with pipes and leaves out ShortPath, Host, Port, Gateway and
        /// ShowInTSWA. For example, a default-built entry with Prog_name a, Name b and Path p gives
        /// a|b|p|&lt;icon&gt;|0|FILE|0.
        /// </summary>
        public override string ToString()
        {
            return this.Prog_name + "|" + this.Name + "|" +
                this.Path + "|" + this.IconPath + "|" +
                this.Prog_id + "|" + this.Prog_type + "|"+
                this.Parent_id;
        }

    }
}
