// Stand-in for the file server's client library SRT.Titan.Interop. This file: quick links and
// quick sends, kept as records in memory (one row per recipient, each with its own ticket id).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace SRT.Titan.Interop
{
    public partial class FileSystem
    {
        static readonly List<DataRecord> links = new List<DataRecord>();
        static readonly string[] LinkFields = ("serverid ticketid ownerid recipientid ticketdate expiretype expirevalue expireuses ticketstub " +
            "accesscount authrequired qlperms usertype objectguid objecthash objectname publink emailme emailrecipient emailreceipt isrecent " +
            "sharename isdir qlunc name tickettype ticketname emailto emailfrom emailcc emailbcc emailmsg emailsubj dzformid").Split(' ');

        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>A comma list of "1" (view), "2" (download), "4" (delete) as letters in the positions of "RWADNMRLIGSXU".</summary>
        static string LinkPerms(string v)
        {
            if (string.IsNullOrEmpty(v) || v.Length == 13) return v ?? "";
            char[] p = "-------------".ToCharArray();
            foreach (string t in v.Split(',').Select(x => x.Trim()))
            {
                if (t == "1") { p[0] = 'R'; p[7] = 'L'; }
                if (t == "2") p[0] = 'R';
                if (t == "4") p[3] = 'D';
            }
            return new string(p);
        }

        /// <summary>A recipient as { id, usertype }: a user by id, name or e-mail address, else (if allowed) an ad hoc address.</summary>
        static string[] Recipient(List<DataRecord> users, string who, bool adHoc)
        {
            var u = Store.FindUser(users, who) ?? users.FirstOrDefault(x => x.Get("EmailAddress") != "" && Same(x.Get("EmailAddress"), who));
            if (u != null) return new[] { u.Get("Id"), "0" };
            return adHoc && who.Contains("@") ? new[] { who, "1" } : null;
        }

        static List<string[]> Recipients(IEnumerable<string> names, bool adHoc)
        {
            var users = Store.LoadUsers();
            var to = names.Select(n => n.Trim()).Where(n => n != "").Distinct(StringComparer.OrdinalIgnoreCase).Select(n => Recipient(users, n, adHoc)).ToList();
            return to.Count == 0 || to.Contains(null) ? null : to;
        }

        /// <summary>A new link row: the fields of record, then the link's own; its ticket id and public link go back into record.</summary>
        static void AddLink(DataRecord record, string owner, string[] to, string objectName, bool dir, string guid, string type)
        {
            var row = new DataRecord();
            foreach (string f in LinkFields) row.SetValue(f, "");
            foreach (var kv in record.F) row.SetValue(kv.Key, kv.Value ?? "");
            string tid = Guid.NewGuid().ToString("N"), name = objectName.Substring(objectName.LastIndexOf('/') + 1);
            string publink = (ConfigurationManager.AppSettings["SRTPublicLinkBase"] ?? "") + tid;
            var set = new Dictionary<string, string> { { "ownerid", owner }, { "recipientid", to[0] }, { "usertype", to[1] }, { "ticketid", tid },
                { "ticketdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "publink", publink }, { "qlunc", tid + "://" },
                { "isdir", dir ? "1" : "0" }, { "isrecent", "1" }, { "objectguid", guid }, { "objectname", objectName }, { "name", name },
                { "sharename", name }, { "accesscount", "0" }, { "qlperms", LinkPerms(row.Get("qlperms")) } };
            foreach (var kv in set) row.SetValue(kv.Key, kv.Value);
            if (type != null || row.Get("tickettype") == "") row.SetValue("tickettype", type ?? "0");
            if (row.Get("expiretype") == "2") row.SetValue("expireuses", row.Get("expirevalue"));
            links.Add(row);
            record.SetValue("ticketid", tid);
            record.SetValue("publink", publink);
        }

        /// <summary>A copy of a link row with the shared object's own columns and the owner's FullName.</summary>
        static DataRecord Joined(DataRecord link, List<DataRecord> users)
        {
            var r = link.Copy();
            FileSystemInfo fi = Info(Store.Phys(link.Get("objectname")));
            if (fi != null) foreach (var kv in Row(fi, "").F) r.SetValue(kv.Key, kv.Value);
            else
            {
                r.SetValue("Attributes", link.Get("isdir") == "1" ? "16" : "32");
                r.SetValue("FileSize", "0");
                foreach (string f in new[] { "ftCreateedUTC", "ftModifiedUTC", "ftAccessedUTC" }) r.SetValue(f, "");
            }
            r.SetValue("Permissions", link.Get("qlperms"));
            var owner = Store.FindUser(users, link.Get("ownerid"));
            r.SetValue("FullName", owner == null ? "" : owner.Get("FullName"));
            return r;
        }

        /// <summary>The rows a session sees (a user's own and received links, a link session its ticket's) matching every non-empty field of filter.</summary>
        static List<DataRecord> Visible(string session, DataRecord filter)
        {
            var s = S(session);
            if (s == null) return null;
            lock (Store.Lock)
            {
                var users = Store.LoadUsers();
                return links.Where(l => s.Ticket != null ? Same(l.Get("ticketid"), s.Ticket) : l.Get("ownerid") == s.UserId || l.Get("recipientid") == s.UserId)
                    .Select(l => Joined(l, users))
                    .Where(r => filter == null || filter.F.All(kv => string.IsNullOrEmpty(kv.Value) || Same(r.Get(kv.Key), kv.Value))).ToList();
            }
        }

        public ServerAPIResult QuickLinkCreateDataRow() { return R(0, new DataRecord()); }
        IServerAPIResult ISRTFileSystem.QuickLinkCreateDataRow() { return QuickLinkCreateDataRow(); }

        public IServerAPIResult QuickLinkEnum(string session, DataRecord filter, int sort, int direction, int start, int count)
        {
            var rows = Visible(session, filter);
            if (rows == null) return Fail(5005);
            if (sort == 1) rows = (direction == 2 ? rows.OrderByDescending(r => r.Get("name"), StringComparer.OrdinalIgnoreCase) : rows.OrderBy(r => r.Get("name"), StringComparer.OrdinalIgnoreCase)).ToList();
            var t = new DataTable();
            t.Rows.AddRange(Page(rows, start, count));
            return R(0, t);
        }

        public IServerAPIResult QuickLinkEnumCount(string session, DataRecord filter)
        {
            var rows = Visible(session, filter);
            return rows == null ? Fail(5005) : R(0, rows.Count);
        }

        /// <summary>Shares path with each comma-separated user (name, id or e-mail address; ad hoc addresses when EFSAdHocEnable=1).</summary>
        public IServerAPIResult QuickLinkShare(string session, string path, string users, DataRecord record)
        {
            var s = S(session);
            if (s == null || s.Ticket != null || s.QsDir != null) return Fail(5005);
            Loc loc;
            int e = Find(session, path, out loc);
            if (e != 0) return Fail(e);
            FileSystemInfo fi = Info(loc.Full);
            if (fi == null) return Fail(5132);
            string obj = "/" + loc.Full.Substring(Store.Data.Length).Trim(Sep).Replace(Sep, '/');
            lock (Store.Lock)
            {
                var to = Recipients((users ?? "").Split(','), Store.Settings()["EFSAdHocEnable"] == "1");
                if (to == null) return Fail(5001);
                var same = links.FirstOrDefault(l => l.Get("ownerid") == loc.Owner && l.Get("tickettype") == "0" && Same(l.Get("objectname"), obj));
                string guid = same != null ? same.Get("objectguid") : Guid.NewGuid().ToString("N");
                foreach (var r in to) AddLink(record, loc.Owner, r, obj, fi is DirectoryInfo, guid, null);
                return R(0, record.Get("ticketid"));
            }
        }

        /// <summary>The row with record's ticketid takes every other non-empty field of record.</summary>
        public IServerAPIResult QuickLinkUpdate(string session, DataRecord record)
        {
            var s = S(session);
            if (s == null) return Fail(5005);
            lock (Store.Lock)
            {
                var rows = links.Where(l => Same(l.Get("ticketid"), record.Get("ticketid")) && (l.Get("ownerid") == s.UserId || l.Get("recipientid") == s.UserId)).ToList();
                if (rows.Count == 0) return Fail(5134);
                foreach (var row in rows)
                    foreach (var kv in record.F.Where(kv => !string.IsNullOrEmpty(kv.Value) && !Same(kv.Key, "ticketid")))
                        row.SetValue(kv.Key, Same(kv.Key, "qlperms") ? LinkPerms(kv.Value) : kv.Value);
                return R(0);
            }
        }

        public IServerAPIResult QuickLinkDelete(string session, string ticketId)
        {
            var s = S(session);
            if (s == null) return Fail(5005);
            lock (Store.Lock)
                return links.RemoveAll(l => Same(l.Get("ticketid"), ticketId) && (l.Get("ownerid") == s.UserId || l.Get("recipientid") == s.UserId)) > 0 ? R(0) : Fail(5134);
        }

        /// <summary>A ticket's full record, whatever the first argument is.</summary>
        public IServerAPIResult QuickLinkResolve(string session, string ticketId)
        {
            lock (Store.Lock)
            {
                var row = links.FirstOrDefault(l => Same(l.Get("ticketid"), ticketId));
                return row == null ? Fail(5134) : R(0, Joined(row, Store.LoadUsers()));
            }
        }

        /// <summary>A new quick-send session of the session's user, with its own folder under QSDataDir.</summary>
        public IServerAPIResult QuickSend_CreateSession(string session)
        {
            var s = S(session);
            if (s == null || s.Ticket != null || s.QsDir != null) return Fail(5005);
            string dir = Path.Combine(Store.QuickSendRoot, s.UserId + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return R(0, NewSession(new Sess { UserId = s.UserId, QsDir = dir }));
        }

        /// <summary>One row (tickettype "1") per address in emailto, emailcc and emailbcc, all for the send's folder.</summary>
        public IServerAPIResult QuickSend_DoSend(string quickSendSession, DataRecord record)
        {
            var s = S(quickSendSession);
            if (s == null || s.QsDir == null) return Fail(5005);
            string obj = "/" + Path.GetFullPath(s.QsDir).Substring(Store.Data.Length).Trim(Sep).Replace(Sep, '/');
            lock (Store.Lock)
            {
                var to = Recipients(new[] { "emailto", "emailcc", "emailbcc" }.SelectMany(f => record.Get(f).Split(',', ';', '|')), true);
                if (to == null) return Fail(5001);
                string guid = Guid.NewGuid().ToString("N");
                foreach (var r in to) AddLink(record, s.UserId, r, obj, true, guid, "1");
                return R(0, record.Get("ticketid"));
            }
        }

        public IServerAPIResult QuickSend_FreeSession(string quickSendSession)
        {
            var s = S(quickSendSession);
            if (s == null || s.QsDir == null) return Fail(5005);
            lock (Store.Lock) sessions.Remove(quickSendSession);
            return R(0);
        }
    }
}
