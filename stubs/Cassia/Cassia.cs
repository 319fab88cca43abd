// Stand-in for a Windows Terminal Server and the Cassia library that talks to it, with only the
// members the portal calls. A server's sessions are lines of the sessions file named by the
// appSetting "TerminalSessionsFile" (relative to the site's folder):
//   SERVER|SessionId|UserName|ClientName|ClientIPAddress|LoginTime|ConnectionState|WindowStationName[|message...]
// Disconnect sets the state to Disconnected, Logoff removes the line, MessageBox appends
// "caption: text" to the line.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;

namespace Cassia
{
    public enum ConnectionState
    {
        Active, Connected, ConnectQuery, Shadowing, Disconnected, Idle, Listening, Reset, Down, Init
    }

    public interface ITerminalServicesManager
    {
        ITerminalServer GetLocalServer();
        ITerminalServer GetRemoteServer(string serverName);
    }

    public interface ITerminalServer : IDisposable
    {
        void Open();
        void Close();
        IList<ITerminalServicesSession> GetSessions();
        ITerminalServicesSession GetSession(int sessionId);
    }

    public interface ITerminalServicesSession
    {
        int SessionId { get; }
        string UserName { get; }
        string ClientName { get; }
        IPAddress ClientIPAddress { get; }
        DateTime? LoginTime { get; }
        ConnectionState ConnectionState { get; }
        string WindowStationName { get; }
        void Disconnect();
        void Logoff();
        void MessageBox(string text, string caption);
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        public ITerminalServer GetLocalServer()
        {
            return new TerminalServer(Environment.MachineName);
        }

        public ITerminalServer GetRemoteServer(string serverName)
        {
            return new TerminalServer(serverName);
        }
    }

    internal class TerminalServer : ITerminalServer
    {
        private readonly string name;
        private readonly string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationManager.AppSettings["TerminalSessionsFile"] ?? "");
        private bool open;

        public TerminalServer(string name)
        {
            this.name = name;
        }

        public void Open()
        {
            if (!File.Exists(file))
                throw new InvalidOperationException("The RPC server is unavailable.");
            open = true;
        }

        public void Close()
        {
            open = false;
        }

        public void Dispose()
        {
            Close();
        }

        public IList<ITerminalServicesSession> GetSessions()
        {
            List<ITerminalServicesSession> sessions = new List<ITerminalServicesSession>();
            foreach (string line in ReadLines())
            {
                string[] fields = line.Split('|');
                if (fields.Length >= 8 && fields[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                    sessions.Add(new TerminalServicesSession(this, fields));
            }
            return sessions;
        }

        public ITerminalServicesSession GetSession(int sessionId)
        {
            foreach (ITerminalServicesSession session in GetSessions())
                if (session.SessionId == sessionId)
                    return session;
            return null;
        }

        private string[] ReadLines()
        {
            if (!open)
                throw new InvalidOperationException("The server is not open.");
            return File.ReadAllLines(file);
        }

        // Replaces the line of the session (removes it when fields is null) and writes the file back.
        internal void Update(int sessionId, string[] fields)
        {
            List<string> lines = new List<string>();
            foreach (string line in ReadLines())
            {
                string[] old = line.Split('|');
                if (old.Length >= 8 && old[0].Equals(name, StringComparison.OrdinalIgnoreCase) && old[1] == sessionId.ToString())
                {
                    if (fields != null)
                        lines.Add(string.Join("|", fields));
                }
                else
                    lines.Add(line);
            }
            File.WriteAllLines(file, lines.ToArray());
        }
    }

    internal class TerminalServicesSession : ITerminalServicesSession
    {
        private readonly TerminalServer server;
        private string[] fields;

        public TerminalServicesSession(TerminalServer server, string[] fields)
        {
            this.server = server;
            this.fields = fields;
        }

        public int SessionId { get { return int.Parse(fields[1]); } }
        public string UserName { get { return fields[2]; } }
        public string ClientName { get { return fields[3]; } }
        public IPAddress ClientIPAddress
        {
            get { IPAddress address; return IPAddress.TryParse(fields[4], out address) ? address : null; }
        }
        public DateTime? LoginTime
        {
            get { DateTime time; return DateTime.TryParse(fields[5], out time) ? time : (DateTime?)null; }
        }
        public ConnectionState ConnectionState
        {
            get { return (ConnectionState)Enum.Parse(typeof(ConnectionState), fields[6], true); }
        }
        public string WindowStationName { get { return fields[7]; } }

        /// <summary>
        /// Only the session's line changes here: its state is set to Disconnected and its window
        /// station is cleared. Cassia instead disconnects the live session on the server.
        /// </summary>
        public void Disconnect()
        {
            fields[6] = ConnectionState.Disconnected.ToString();
            fields[7] = "";
            server.Update(SessionId, fields);
        }

        public void Logoff()
        {
            server.Update(SessionId, null);
        }

        /// <summary>
        /// Nothing is shown to anyone in this stub. The text, with '|' turned into '/' and line
        /// breaks into spaces, is stored on the session's line, whereas Cassia displays a message
        /// box in the user's session.
        /// </summary>
        public void MessageBox(string text, string caption)
        {
            List<string> list = new List<string>(fields);
            list.Add((caption + ": " + text).Replace('|', '/').Replace('\n', ' ').Replace('\r', ' '));
            fields = list.ToArray();
            server.Update(SessionId, fields);
        }
    }
}
