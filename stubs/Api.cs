// Stand-in for the file server's client library SRT.Titan.Interop (the real one talks to a file
// server that cannot be had here). This file: the result types, the interface and the records.
// The server's work is done in process on the data folder named by the appSetting SRTDataDir.
using System;
using System.Collections.Generic;

namespace SRT.Titan.Interop
{
    public interface IServerAPIResult
    {
        int ErrorCode { get; }
        object Result { get; }
    }

    public class ServerAPIResult : IServerAPIResult
    {
        public ServerAPIResult(int errorCode, object result) { ErrorCode = errorCode; Result = result; }
        public int ErrorCode { get; private set; }
        public object Result { get; private set; }
    }

    public enum SRLogType { Fatal = 0, Error = 1, Warning = 2, Success = 3, Info = 4, Debug = 5 }

    public interface ISRTFileSystem
    {
        IServerAPIResult QuickLinkCreateDataRow();
        IServerAPIResult QuickLinkEnum(string session, DataRecord filter, int sort, int direction, int start, int count);
        IServerAPIResult QuickLinkEnumCount(string session, DataRecord filter);
        IServerAPIResult ListCount(string session, string pattern, int options);
    }

    /// <summary>Named fields (case-insensitive); a field never set reads as null.</summary>
    public partial class DataRecord
    {
        internal readonly Dictionary<string, string> F = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public object this[string field] { get { string v; return F.TryGetValue(field, out v) ? v : null; } }
        public void SetValue(string field, string value) { F[field] = value; }

        internal string Get(string field) { string v; return F.TryGetValue(field, out v) && v != null ? v : ""; }
        internal DataRecord Copy() { var r = new DataRecord(); foreach (var kv in F) r.F[kv.Key] = kv.Value; return r; }
    }

    public partial class DataTable
    {
        internal readonly List<DataRecord> Rows = new List<DataRecord>();

        public int Count { get { return Rows.Count; } }
        public DataRecord this[int index] { get { return Rows[index]; } }
    }

    /// <summary>The server settings (settings.txt); a missing key reads as "".</summary>
    public partial class Params
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string this[string name] { get { string v; return name != null && Values.TryGetValue(name, out v) ? v : ""; } }
    }
}
