// Stand-in for the file server's client library SRT.Titan.Interop. This file: paths, files and
// folders, and the streams (real files; zips for folders and batches).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace SRT.Titan.Interop
{
    public partial class FileSystem
    {
        const string OwnPerms = "RWADNMRLIGSXU";
        static readonly Regex TicketPath = new Regex(@"^(\w+):/+(.*)$");
        static readonly char Sep = Path.DirectorySeparatorChar;

        /// <summary>Where a path leads: the file on disk, the caller's permissions there, the user whose space it is.</summary>
        class Loc { public string Full, Perms, Owner; }

        /// <summary>
        /// A user path is inside the user's home folder; "&lt;ticketid&gt;://sub" inside a link's object (for its
        /// owner, its recipient and its link session, whose plain paths also start at the link's object);
        /// a quick-send session keeps files by name alone in its folder.
        /// </summary>
        static int Find(string session, string path, out Loc loc)
        {
            loc = null;
            var s = S(session);
            if (s == null) return 5005;
            path = (path ?? "").Replace('\\', '/');
            if (s.QsDir != null)
            {
                loc = new Loc { Full = Path.Combine(s.QsDir, Path.GetFileName(path)), Perms = OwnPerms, Owner = s.UserId };
                return 0;
            }
            string root, sub = path, perms = OwnPerms, owner = s.UserId;
            var m = TicketPath.Match(path);
            lock (Store.Lock)
            {
                if (m.Success || s.Ticket != null)
                {
                    string tid = m.Success ? m.Groups[1].Value : s.Ticket;
                    if (m.Success) sub = m.Groups[2].Value;
                    var row = links.FirstOrDefault(l => Same(l.Get("ticketid"), tid) &&
                        (s.Ticket != null ? Same(s.Ticket, tid) : l.Get("ownerid") == s.UserId || l.Get("recipientid") == s.UserId));
                    if (row == null) return 5132;
                    if (row.Get("isdir") != "1" && sub.Trim('/') != "") return 5131;
                    root = Store.Phys(row.Get("objectname"));
                    owner = row.Get("ownerid");
                    if (owner != s.UserId) perms = row.Get("qlperms");
                }
                else
                {
                    var u = Store.FindUser(Store.LoadUsers(), s.UserId);
                    if (u == null) return 5001;
                    root = Store.Phys(u.Get("HomeDir"));
                }
            }
            root = Path.GetFullPath(root);
            string full = Path.GetFullPath(Path.Combine(root, sub.Trim('/').Replace('/', Sep)));
            if (full != root && !full.StartsWith(root.TrimEnd(Sep) + Sep)) return 5131;
            loc = new Loc { Full = full, Perms = perms, Owner = owner };
            return 0;
        }

        static FileSystemInfo Info(string full)
        {
            if (Directory.Exists(full)) return new DirectoryInfo(full);
            return File.Exists(full) ? new FileInfo(full) : null;
        }

        static string FileTime(DateTime utc) { return utc.ToFileTimeUtc().ToString(); }

        /// <summary>The columns of one object: Name, Attributes, FileSize, the three file times, Permissions.</summary>
        static DataRecord Row(FileSystemInfo fi, string perms)
        {
            var r = new DataRecord();
            bool dir = fi is DirectoryInfo;
            r.SetValue("Name", fi.Name);
            r.SetValue("Attributes", dir ? "16" : "32");
            r.SetValue("FileSize", dir ? "0" : ((FileInfo)fi).Length.ToString());
            r.SetValue("ftCreateedUTC", FileTime(fi.CreationTimeUtc));
            r.SetValue("ftModifiedUTC", FileTime(fi.LastWriteTimeUtc));
            r.SetValue("ftAccessedUTC", FileTime(fi.LastAccessTimeUtc));
            r.SetValue("Permissions", perms);
            return r;
        }

        /// <summary>start is a page number, count a page size.</summary>
        static IEnumerable<T> Page<T>(IEnumerable<T> items, int start, int count)
        {
            long skip = (long)start * count;
            return items.Skip(skip > int.MaxValue ? int.MaxValue : (int)skip).Take(count);
        }

        /// <summary>The items a pattern names: "folder/*", "folder/*text*" or "folder/" (all).</summary>
        static int Items(string session, string pattern, int filter, out List<FileSystemInfo> items, out string perms)
        {
            items = null; perms = "";
            pattern = pattern ?? "";
            int cut = pattern.Replace('\\', '/').LastIndexOf('/');
            string mask = pattern.Substring(cut + 1);
            Loc loc;
            int e = Find(session, pattern.Substring(0, cut + 1), out loc);
            if (e != 0) return e;
            var rx = new Regex("^" + Regex.Escape(mask == "" ? "*" : mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            FileSystemInfo fi = Info(loc.Full);
            if (fi == null) return 5130;
            var all = fi is DirectoryInfo ? ((DirectoryInfo)fi).GetFileSystemInfos() : new[] { fi };
            items = all.Where(i => !i.Name.StartsWith(".") && rx.IsMatch(i.Name) && (filter != 1 || i is DirectoryInfo)).ToList();
            perms = loc.Perms;
            return 0;
        }

        public IServerAPIResult List(string session, string pattern, int filter, int sort, int direction, int start, int count)
        {
            List<FileSystemInfo> items; string perms;
            int e = Items(session, pattern, filter, out items, out perms);
            if (e != 0) return Fail(e);
            var sorted = items.OrderBy(i => i is DirectoryInfo ? 0 : 1);
            sorted = direction == 2 ? sorted.ThenByDescending(i => i.Name, StringComparer.OrdinalIgnoreCase) : sorted.ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase);
            var t = new DataTable();
            t.Rows.AddRange(Page(sorted, start, count).Select(i => Row(i, perms)));
            return R(0, t);
        }

        public IServerAPIResult ListCount(string session, string pattern, int options)
        {
            List<FileSystemInfo> items; string perms;
            int e = Items(session, pattern, 0, out items, out perms);
            return e != 0 ? Fail(e) : R(0, items.Count);
        }

        public ServerAPIResult CreateFolder(string session, string path)
        {
            Loc loc;
            int e = Find(session, path, out loc);
            if (e != 0) return Fail(e);
            if (Info(loc.Full) != null) return Fail(5123);
            Directory.CreateDirectory(loc.Full);
            return R(0);
        }

        public int DeleteFolder(string session, string path, int mode)
        {
            Loc loc;
            int e = Find(session, path, out loc);
            if (e != 0) return e;
            if (!Directory.Exists(loc.Full)) return 5132;
            Directory.Delete(loc.Full, mode == 1);
            return 0;
        }

        public int DeleteFile(string session, string path)
        {
            Loc loc;
            int e = Find(session, path, out loc);
            if (e != 0) return e;
            if (!File.Exists(loc.Full)) return 5132;
            File.Delete(loc.Full);
            return 0;
        }

        public ServerAPIResult RenameFolder(string session, string source, string destination, int overwrite) { return Move(session, source, destination, overwrite, false); }
        public ServerAPIResult RenameFile(string session, string source, string destination, int overwrite) { return Move(session, source, destination, overwrite, false); }
        public ServerAPIResult CopyFile(string session, string source, string destination, int overwrite) { return Move(session, source, destination, overwrite, true); }

        /// <summary>Moves or copies a file or a whole folder to a full destination path.</summary>
        static ServerAPIResult Move(string session, string source, string destination, int overwrite, bool copy)
        {
            Loc src, dst;
            int e = Find(session, source, out src);
            if (e == 0) e = Find(session, destination, out dst); else dst = null;
            if (e != 0) return Fail(e);
            FileSystemInfo fi = Info(src.Full), old = Info(dst.Full);
            if (fi == null || !Directory.Exists(Path.GetDirectoryName(dst.Full))) return Fail(5132);
            if (old != null && (overwrite == 0 || old.FullName == fi.FullName)) return Fail(5124);
            if (old is DirectoryInfo) ((DirectoryInfo)old).Delete(true); else if (old != null) old.Delete();
            if (!copy) { if (fi is DirectoryInfo) Directory.Move(fi.FullName, dst.Full); else File.Move(fi.FullName, dst.Full); }
            else Copy(fi, dst.Full);
            return R(0);
        }

        static void Copy(FileSystemInfo fi, string to)
        {
            if (fi is FileInfo) { File.Copy(fi.FullName, to); return; }
            Directory.CreateDirectory(to);
            foreach (var c in ((DirectoryInfo)fi).GetFileSystemInfos()) Copy(c, Path.Combine(to, c.Name));
        }

        public IServerAPIResult GetObjectProperties(string session, string path)
        {
            Loc loc;
            int e = Find(session, path, out loc);
            if (e != 0) return Fail(e);
            FileSystemInfo fi = Info(loc.Full);
            return fi == null ? Fail(5132) : R(0, Row(fi, loc.Perms));
        }

        public int GetPermissions(string session, string path, out string permissions)
        {
            Loc loc;
            permissions = "";
            int e = Find(session, path, out loc);
            if (e != 0) return e;
            if (Info(loc.Full) == null) return 5132;
            permissions = loc.Perms;
            return 0;
        }

        public int GetCWD(string session, out string directory)
        {
            directory = "/";
            return S(session) != null ? 0 : 5005;
        }

        // streams

        /// <summary>Modes: 0 read, 1 write (create or overwrite), 2 append. Writes count against the quota of the user whose space it is.</summary>
        public ServerAPIResult OpenFileStream(string session, string path, int mode, long size)
        {
            Loc loc;
            int e = Find(session, path, out loc);
            if (e != 0) return Fail(e);
            if (mode == 0 ? !File.Exists(loc.Full) : !Directory.Exists(Path.GetDirectoryName(loc.Full))) return Fail(5132);
            var fs = mode == 0 ? new FileStream(loc.Full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
                : new FileStream(loc.Full, mode == 1 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (mode == 2) fs.Seek(0, SeekOrigin.End);
            long left;
            lock (Store.Lock) left = Store.Left(loc.Owner);
            return R(0, new SRTStream(fs, Path.GetFileName(loc.Full), left < 0 ? -1 : left + fs.Length));
        }

        public ServerAPIResult OpenFolderStream(string session, string path)
        {
            Loc loc;
            int e = Find(session, path, out loc);
            if (e != 0) return Fail(e);
            if (!Directory.Exists(loc.Full)) return Fail(5132);
            var dir = new DirectoryInfo(loc.Full);
            return Zip(dir.Name + ".zip", dir.GetFileSystemInfos());
        }

        public ServerAPIResult OpenBatchStream(string session, string paths)
        {
            var items = new List<FileSystemInfo>();
            foreach (string p in (paths ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Loc loc;
                int e = Find(session, p, out loc);
                if (e != 0) return Fail(e);
                FileSystemInfo fi = Info(loc.Full);
                if (fi == null) return Fail(5132);
                items.Add(fi);
            }
            return Zip("download.zip", items);
        }

        static ServerAPIResult Zip(string name, IEnumerable<FileSystemInfo> items)
        {
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var i in items) AddToZip(z, i, "");
            return R(0, new SRTStream(new MemoryStream(ms.ToArray(), false), name, -1));
        }

        static void AddToZip(ZipArchive z, FileSystemInfo fi, string prefix)
        {
            if (fi.Name.StartsWith(".")) return;
            if (fi is DirectoryInfo)
                foreach (var c in ((DirectoryInfo)fi).GetFileSystemInfos()) AddToZip(z, c, prefix + fi.Name + "/");
            else
                using (Stream o = z.CreateEntry(prefix + fi.Name).Open(), i = File.OpenRead(fi.FullName)) i.CopyTo(o);
        }
    }

    /// <summary>A stream over a real file (or a zip in memory). Write refuses to grow past the owner's quota.</summary>
    public partial class SRTStream
    {
        readonly Stream s;
        readonly string name;
        readonly long limit;

        /// <summary>limit: the largest this stream's data may grow to, -1 for none.</summary>
        internal SRTStream(Stream stream, string name, long limit) { s = stream; this.name = name; this.limit = limit; }

        public string Name { get { return name; } }
        public ulong Size { get { return (ulong)s.Length; } }
        public int Read(int count, byte[] buffer) { return s.Read(buffer, 0, Math.Min(count, buffer.Length)); }

        public ServerAPIResult Write(byte[] buffer, ulong count)
        {
            if (!s.CanWrite) return new ServerAPIResult(5005, "Read-only stream");
            int n = (int)Math.Min(count, (ulong)buffer.Length);
            if (limit >= 0 && Math.Max(s.Length, s.Position + n) > limit) return new ServerAPIResult(5125, "Quota exceeded");
            s.Write(buffer, 0, n);
            return new ServerAPIResult(0, null);
        }

        public void Seek(long offset, uint origin) { s.Seek(offset, (SeekOrigin)origin); }

        /// <summary>Whatever was written is kept, whatever commit says.</summary>
        public void Close(int commit) { s.Flush(); s.Close(); }
    }
}
