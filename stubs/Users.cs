// Stand-in for the file server's client library SRT.Titan.Interop. This file: sessions, logon
// and the users' own calls (password, lookup, parameters, quota).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SRT.Titan.Interop
{
    public partial class FileSystem : ISRTFileSystem
    {
        /// <summary>A session: its user; a link session also its ticket, a quick-send session its folder.</summary>
        class Sess { public string UserId, Ticket, QsDir; }

        static readonly Dictionary<string, Sess> sessions = new Dictionary<string, Sess>();

        static Sess S(string id)
        {
            Sess s;
            lock (Store.Lock) return id != null && sessions.TryGetValue(id, out s) ? s : null;
        }

        static string NewSession(Sess s)
        {
            string id = Guid.NewGuid().ToString("N");
            lock (Store.Lock) sessions[id] = s;
            return id;
        }

        static ServerAPIResult R(int code, object result = null) { return new ServerAPIResult(code, result); }
        static ServerAPIResult Fail(int code) { return R(code, new Server().GetErrorMessage(code)); }

        public IServerAPIResult Logon(string user, string password, string address, string flags, int https)
        {
            lock (Store.Lock)
            {
                var users = Store.LoadUsers();
                var u = users.FirstOrDefault(x => string.Equals(x.Get("Username"), user, StringComparison.OrdinalIgnoreCase));
                if (u == null) return Fail(5001);
                int max = Convert.ToInt32("0" + u.Get("BadPass")), bad = Convert.ToInt32("0" + u.Get("BadPassVal"));
                if (max > 0 && bad >= max) return Fail(5101);
                if (u.Get("Password") != password)
                {
                    u.SetValue("BadPassVal", (bad + 1).ToString());
                    Store.SaveUsers(users);
                    return Fail(5101);
                }
                if (u.Get("Enabled") != "1") return Fail(5115);
                if (u.Get("Expired") == "1") return Fail(5116);
                if (bad != 0) { u.SetValue("BadPassVal", "0"); Store.SaveUsers(users); }

                var dr = new DataRecord();
                dr.SetValue("SessionId", NewSession(new Sess { UserId = u.Get("Id") }));
                dr.SetValue("UserId", u.Get("Id"));
                foreach (string f in new[] { "Username", "FullName", "HomeDir", "IsAdmin", "IsHidden", "SaasEnabled" }) dr.SetValue(f, u.Get(f));
                return R(0, dr);
            }
        }

        public IServerAPIResult QuickLinkLogon(string ticketId, string ownerId, string recipientId, string password, string address, int https)
        {
            lock (Store.Lock)
            {
                var row = links.FirstOrDefault(l => Same(l.Get("ticketid"), ticketId));
                if (row == null) return R(5110, "The link does not exist");
                if (!string.IsNullOrEmpty(ownerId) && !Same(row.Get("ownerid"), ownerId)) return R(5110, "The link's owner does not match");
                if (!string.IsNullOrEmpty(recipientId) && !Same(row.Get("recipientid"), recipientId)) return R(5110, "The link's recipient does not match");
                if (row.Get("ticketstub") != "" && row.Get("ticketstub") != password) return R(5110, "Bad password");
                DateTime until; int uses, count = Convert.ToInt32("0" + row.Get("accesscount"));
                if (row.Get("expiretype") == "1" && DateTime.TryParse(row.Get("expirevalue"), out until) && until < DateTime.Now)
                    return R(5128, "The link has expired");
                if (row.Get("expiretype") == "2" && int.TryParse(row.Get("expirevalue"), out uses) && count >= uses)
                    return R(5128, "The link has been used up");
                row.SetValue("accesscount", (count + 1).ToString());
                return R(0, NewSession(new Sess { UserId = row.Get("recipientid"), Ticket = row.Get("ticketid") }));
            }
        }

        public IServerAPIResult Logoff(string session)
        {
            lock (Store.Lock) return sessions.Remove(session ?? "") ? R(0) : Fail(5005);
        }

        public ServerAPIResult KeepAlive(string session) { return S(session) != null ? R(0) : Fail(5005); }

        public IServerAPIResult UserSetPassword(string session, string oldPassword, string newPassword)
        {
            var s = S(session);
            if (s == null) return Fail(5005);
            lock (Store.Lock)
            {
                var users = Store.LoadUsers();
                var u = Store.FindUser(users, s.UserId);
                if (u == null) return Fail(5001);
                if (u.Get("Password") != oldPassword) return Fail(5101);
                u.SetValue("Password", newPassword);
                Store.SaveUsers(users);
                return R(0);
            }
        }

        public IServerAPIResult UserGetQuota(string session)
        {
            var s = S(session);
            if (s == null) return Fail(5005);
            lock (Store.Lock)
            {
                var u = Store.FindUser(Store.LoadUsers(), s.UserId);
                if (u == null) return Fail(5001);
                var dr = new DataRecord();
                dr.SetValue("DiskQuota", u.Get("DiskQuota"));
                dr.SetValue("DiskQuotaCnt", u.Get("DiskQuotaCnt"));
                dr.SetValue("DiskQuotaUsed", Store.Used(u).ToString());
                return R(0, dr);
            }
        }

        /// <summary>"id,name,id,name" of the users named search; "x*" matches names starting with x.</summary>
        public IServerAPIResult UserLookup(string session, string search)
        {
            search = search ?? "";
            bool prefix = search.EndsWith("*");
            string text = search.TrimEnd('*');
            lock (Store.Lock)
                return R(0, string.Join(",", Store.LoadUsers()
                    .Where(u => prefix ? u.Get("Username").StartsWith(text, StringComparison.OrdinalIgnoreCase) : string.Equals(u.Get("Username"), text, StringComparison.OrdinalIgnoreCase))
                    .Select(u => u.Get("Id") + "," + u.Get("Username"))));
        }

        /// <summary>Fills each field named in fields from the user (by id or name); an empty user and a null record give every field of the session's user.</summary>
        public IServerAPIResult GetUserParams(string session, string user, DataRecord fields, int flag)
        {
            if (string.IsNullOrEmpty(user))
            {
                var s = S(session);
                if (s == null) return Fail(5005);
                user = s.UserId;
            }
            lock (Store.Lock)
            {
                var u = Store.FindUser(Store.LoadUsers(), user);
                if (u == null) return Fail(5001);
                var dr = fields ?? new DataRecord();
                foreach (string f in fields == null ? Store.UserFields.ToList() : fields.F.Keys.ToList())
                    if (!string.Equals(f, "Password", StringComparison.OrdinalIgnoreCase) && u.F.ContainsKey(f)) dr.SetValue(f, u.Get(f));
                if (fields == null) dr.F.Remove("Password");
                return R(0, dr);
            }
        }
    }
}
