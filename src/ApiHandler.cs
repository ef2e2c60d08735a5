/*
 * Resolves the call name to a type and an overload, binds each parameter from the request, invokes
 * it, and writes the result. A Stream result is copied raw as octet-stream, any other non-void
 * return is serialized to JSON, and a CornerstoneServerException becomes a logged 500 text answer.
 * The streaming download gets its MIME type and file name stored in the session before the invoke.
 * Any call that returns a successful quick-link logon has that logon adopted into the saved
 * connection afterward.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;

/// <summary>
/// The one entry point, registered at api.ashx: ?call=Class.Method&amp;name=value... calls that public
/// static method of CornerstoneServer, CornerstoneCookies or CornerstoneServerFileElement, binding
/// each parameter by its name, and writes the return value as JSON.
/// </summary>
public class ApiHandler : IHttpHandler, IRequiresSessionState
{
    /// <summary>
    /// Matched by Type.Name, the simple name, so a call never carries a namespace; a class outside
    /// this array gives 404.
    /// </summary>
    private static readonly Type[] callableTypes = { typeof(CornerstoneServer), typeof(CornerstoneCookies), typeof(CornerstoneServerFileElement) };

    /// <summary>
    /// True is possible because the handler keeps no per-request state in fields, only the static
    /// readonly array.
    /// </summary>
    public bool IsReusable
    {
        get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
        // The call name is read from the query string first, then the form; parameters are read
        // the other way round by valueOf.
        string call = context.Request.QueryString["call"] ?? context.Request.Form["call"] ?? "";
        // The last dot splits class from method, e.g. "CornerstoneServer.Logon" gives dot 17,
        // class "CornerstoneServer", method "Logon"; dot > 0 rejects an empty class part.
        int dot = call.LastIndexOf('.');
        Type type = dot > 0 ? callableTypes.FirstOrDefault(t => t.Name == call.Substring(0, dot)) : null;
        MethodInfo method = null;

        // Overloads are told apart by the names given: first those whose parameters are all given
        // or optional, then the one with the most given names.
        if (type != null)
        {
            // OrderBy is stable, so ties keep the order GetMethods returns. Example: with only a
            // given, f(a) beats f(a, b) when b is not optional, because f(a, b) fails the
            // all-given test.
            method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == call.Substring(dot + 1))
                .OrderByDescending(m => m.GetParameters().All(p => isGiven(context, p) || p.IsOptional))
                .ThenByDescending(m => m.GetParameters().Count(p => isGiven(context, p)))
                .FirstOrDefault();
        }

        // Reached for an empty or undotted call, an unknown class or an unknown method name
        // (matched case-sensitively).
        if (method == null)
        {
            writeText(context, 404, "Unknown call: " + call);
            return;
        }

        try
        {
            // Binding runs inside the try block, but a parse error such as a FormatException is no
            // CornerstoneServerException, so it is rethrown.
            object[] args = method.GetParameters().Select(p => bind(context, p)).ToArray();

            // As a download page would, name the MIME type and the file before the download
            // writes the response itself.
            if (method.Name == "StreamingDownloadFileContent")
            {
                // The casts take the download's first parameter as one path and its second as a
                // list of paths.
                string path = (string)args[0];
                List<string> paths = (List<string>)args[1];
                // A list of exactly one path is named like a single path; several paths, or none,
                // fall back to download.zip.
                if (path == null && paths != null && paths.Count == 1)
                    path = paths[0];

                context.Session["DownloadMimeType"] = path != null ? CornerstoneServer.StreamingGetMimeType(path) : "application/zip";
                // TrimEnd lets a folder path name itself: "docs/" alone gives "" from GetFileName,
                // "docs" once trimmed.
                context.Session["DownloadOriginalFile"] = path != null ? Path.GetFileName(path.TrimEnd('/')) : "download.zip";
                // A link's root ("<ticketid>://") names no file: the link's object does.
                if (path != null && path.EndsWith("://"))
                    context.Session["DownloadOriginalFile"] = CornerstoneServer.ResolveQuickLink(path.Substring(0, path.Length - 3)).Name;
            }

            // Static methods are invoked with a null target; anything they throw arrives wrapped
            // in TargetInvocationException.
            object result = method.Invoke(null, args);

            // As a link's landing page would, the link's session becomes the connection's session.
            CornerstoneQuickLinkLogonResult logon = result as CornerstoneQuickLinkLogonResult;
            // The session id is adopted only on LogonSucceeded with a non-empty id, so a failed
            // logon leaves the connection untouched.
            if (logon != null && logon.Value == CornerstoneQuickLinkLogonResult.CornerstoneQuickLinkLogonResultValue.LogonSucceeded && !String.IsNullOrEmpty(logon.SessionId))
            {
                // The user id and link id come straight from the request's recipientId and
                // quickLinkId. Saving stores the connection in the ASP.NET session, so later
                // requests see it.
                CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection(context);
                connection.SRTSession = logon.SessionId;
                connection.CurrentUserId = valueOf(context, "recipientId");
                context.Session[CornerstoneServer.SESSION_SERVER_QUICKLINK_VIEW] = valueOf(context, "quickLinkId");
                CornerstoneServerConnection.SaveCurrentConnection(connection);
            }

            if (result is Stream)
            {
                Stream stream = (Stream)result;
                // Rewinding sends the whole stream even if the call left its position at the end.
                stream.Seek(0, SeekOrigin.Begin);
                context.Response.ContentType = "application/octet-stream";
                stream.CopyTo(context.Response.OutputStream);
            }
            else if (method.ReturnType != typeof(void) && method.Name != "StreamingDownloadFileContent")
            {
                context.Response.ContentType = "application/json";
                context.Response.Write(JsonConvert.SerializeObject(result));
            }
        }
        catch (Exception ex)
        {
            // The unwrap handles both an exception thrown through Invoke and one thrown directly,
            // e.g. during the download's session setup.
            CornerstoneServerException cerv = (ex is TargetInvocationException ? ex.InnerException : ex) as CornerstoneServerException;
            // A bare throw keeps the original stack and leaves any other exception to ASP.NET.
            if (cerv == null)
                throw;

            // The error is logged and recorded as the server's last error before the 500 carries
            // its message.
            CornerstoneServerException.HandleCornerstoneException(cerv);
            writeText(context, 500, cerv.Message);
        }
    }

    private static string valueOf(HttpContext context, string name)
    {
        return context.Request.Form[name] ?? context.Request.QueryString[name];
    }

    /// <summary>
    /// The three request-object types always count as given, so overloads that take them rank no
    /// lower.
    /// </summary>
    private static bool isGiven(HttpContext context, ParameterInfo p)
    {
        Type t = p.ParameterType;
        return t == typeof(HttpContext) || t == typeof(HttpPostedFile) || t == typeof(NameValueCollection) || valueOf(context, p.Name) != null;
    }

    private static object bind(HttpContext context, ParameterInfo p)
    {
        // A Nullable parameter is bound as its underlying type, e.g. int? from "5" becomes 5.
        Type t = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;
        if (t == typeof(HttpContext))
            return context;
        // Only the first uploaded file is bound; with no upload the argument is null.
        if (t == typeof(HttpPostedFile))
            return context.Request.Files.Count > 0 ? context.Request.Files[0] : null;
        if (t == typeof(NameValueCollection))
            return context.Request.Form;

        string value = valueOf(context, p.Name);
        // A missing required argument is null; reflection passes a zero-initialized value for a
        // value-type parameter.
        if (value == null)
            return p.IsOptional ? p.DefaultValue : null;
        // Enum.Parse takes a member name or a number, e.g. "SortName" or "1", case-sensitively.
        if (t.IsEnum)
            return Enum.Parse(t, value);
        // "a|b" gives ["a", "b"]; an empty value gives one empty string.
        if (t == typeof(List<string>))
            return value.Split('|').ToList();
        // Covers string and object parameters, which get the raw text.
        if (t.IsAssignableFrom(typeof(string)))
            return value;
        // The invariant culture makes "1.5" parse the same whatever the server's culture.
        return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
    }

    private static void writeText(HttpContext context, int status, string text)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain";
        context.Response.Write(text);
    }
}
