// Stand-in for the file server's client library SRT.Titan.Interop. This file: the server object
// (settings, log, last error) and the data folder: users.txt, settings.txt, server.log.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace SRT.Titan.Interop
{
    /// <summary>The server object: settings, log and last error.</summary>
    public partial class Server
    {
        string lastError = "";

        public Params Params { get { return Store.Settings(); } }

        public void SRLogMsg(int level, string message)
        {
            lock (Store.Lock)
                File.AppendAllText(Path.Combine(Store.Data, "server.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, (SRLogType)level, message, Environment.NewLine));
        }

        public void SetLastError(int code, string message) { lastError = message ?? GetErrorMessage(code); }

        public string GetErrorMessage(int code)
        {
            switch (code)
            {
                case 0: return "Success";
                case 5001: return "Unknown user";
                case 5005: return "Access denied";
                case 5101: return "Bad user name or password";
                case 5110: return "Quick link logon refused";
                case 5115: return "User is disabled";
                case 5116: return "User access has expired";
                case 5123: return "Folder already exists";
                case 5124: return "File already exists";
                case 5125: return "Quota exceeded";
                case 5128: return "Quick link has expired";
                case 5130: return "Folder not found";
                case 5131: return "Bad path";
                case 5132: return "File not found";
                case 5133: return "Listing failed";
                case 5134: return "No such quick link";
                default: return "Error " + code;
            }
        }

        public string GetLastError() { return lastError; }
    }

    /// <summary>The data folder: users (users.txt, one a line, fields joined by '|'), settings (settings.txt, key=value).</summary>
    internal static class Store
    {
        internal static readonly object Lock = new object();
        internal static readonly string[] UserFields = { "Id", "Username", "Password", "FullName", "HomeDir", "Enabled", "Expired", "IsAdmin",
            "DiskQuota", "DiskQuotaCnt", "BadPass", "BadPassVal", "EmailAddress", "IsHidden", "SaasEnabled" };

        internal static string Data
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["SRTDataDir"] ?? "data")); }
        }

        internal static List<DataRecord> LoadUsers()
        {
            var users = new List<DataRecord>();
            foreach (string line in File.ReadAllLines(Path.Combine(Data, "users.txt")))
            {
                if (line.Trim() == "" || line.StartsWith("#")) continue;
                string[] v = line.Split('|');
                var u = new DataRecord();
                for (int i = 0; i < UserFields.Length; i++) u.SetValue(UserFields[i], i < v.Length ? v[i].Trim() : "");
                users.Add(u);
            }
            return users;
        }

        internal static void SaveUsers(List<DataRecord> users)
        {
            var lines = new List<string> { "# " + string.Join("|", UserFields) };
            lines.AddRange(users.Select(u => string.Join("|", UserFields.Select(f => u.Get(f)))));
            File.WriteAllLines(Path.Combine(Data, "users.txt"), lines);
        }

        /// <summary>A user by id or by name (case-insensitive), or null.</summary>
        internal static DataRecord FindUser(List<DataRecord> users, string key)
        {
            return users.FirstOrDefault(u => u.Get("Id") == key) ?? users.FirstOrDefault(u => string.Equals(u.Get("Username"), key, StringComparison.OrdinalIgnoreCase));
        }

        internal static Params Settings()
        {
            var p = new Params();
            foreach (string line in File.ReadAllLines(Path.Combine(Data, "settings.txt")))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.StartsWith("#")) p.Values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return p;
        }

        /// <summary>A server-style path ("/home/alice/docs") as a path on disk.</summary>
        internal static string Phys(string serverPath)
        {
            return Path.Combine(Data, serverPath.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>The quick-send folder root; each send's folder is named "&lt;user id&gt;-&lt;guid&gt;".</summary>
        internal static string QuickSendRoot { get { return Phys(Settings()["QSDataDir"]); } }

        internal static long Size(string dir)
        {
            return Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }

        /// <summary>Bytes stored by a user: the home folder and the user's quick-send folders.</summary>
        internal static long Used(DataRecord user)
        {
            long used = Size(Phys(user.Get("HomeDir")));
            if (Directory.Exists(QuickSendRoot))
                foreach (string d in Directory.GetDirectories(QuickSendRoot, user.Get("Id") + "-*")) used += Size(d);
            return used;
        }

        /// <summary>The quota left to a user in bytes (0 when over it), or -1 when the user has no quota.</summary>
        internal static long Left(string userId)
        {
            var u = FindUser(LoadUsers(), userId);
            if (u == null || u.Get("DiskQuota") != "1") return -1;
            return Math.Max(0, Convert.ToInt64(u.Get("DiskQuotaCnt")) - Used(u));
        }
    }
}
