using System;
using System.Web;
using SRT.Titan.Interop;

/// <summary>
/// The portal's link to the file server for one ASP.NET session: the server session ids and the
/// logged-on user's details. It is kept in the ASP.NET session.
/// </summary>
public class CornerstoneServerConnection
{
    private const string SESSION_CONNECTION = "CornerstoneServerConnection";

    private string srtQuickSendSession;
    private Server srtServer;

    public static CornerstoneServerConnection GetCurrentConnection(HttpContext context = null)
    {
        if (context == null) context = HttpContext.Current;

        // A connection that was never saved is made anew on each call.
        CornerstoneServerConnection connection = context.Session[SESSION_CONNECTION] as CornerstoneServerConnection;
        if (connection == null)
            connection = new CornerstoneServerConnection();

        return connection;
    }

    public static void SaveCurrentConnection(CornerstoneServerConnection connection)
    {
        HttpContext.Current.Session[SESSION_CONNECTION] = connection;
    }

    public FileSystem CreateFileSystem()
    {
        return new FileSystem();
    }

    public bool GetSessionIsQuickLink()
    {
        HttpContext context = HttpContext.Current ?? Context;
        return context.Session[CornerstoneServer.SESSION_SERVER_QUICKLINK_VIEW] != null;
    }

    public void LogException(Exception x)
    {
        SRTServer.SRLogMsg(CornerstoneServer.SR_LOG_STATUS_ERROR, x.ToString());
    }

    public void LogException(string message)
    {
        SRTServer.SRLogMsg(CornerstoneServer.SR_LOG_STATUS_ERROR, message);
    }

    public string SRTSession { get; set; }

    /// <summary>
    /// Made on first read from the logged-on session: nothing else starts a quick-send session.
    /// </summary>
    public string SRTQuickSendSession
    {
        get
        {
            if (String.IsNullOrEmpty(srtQuickSendSession) && !String.IsNullOrEmpty(SRTSession))
            {
                IServerAPIResult serverResult = CreateFileSystem().QuickSend_CreateSession(SRTSession);
                if (serverResult.ErrorCode == 0)
                    srtQuickSendSession = Convert.ToString(serverResult.Result);
            }
            return srtQuickSendSession;
        }
        set { srtQuickSendSession = value; }
    }

    public Server SRTServer
    {
        get
        {
            if (srtServer == null) srtServer = new Server();
            return srtServer;
        }
    }

    public HttpContext Context { get; set; }
    public string CurrentUserId { get; set; }
    public string CurrentUsername { get; set; }
    public string CurrentFullName { get; set; }
    public string CurrentHomeDirectory { get; set; }
    public string IsAdmin { get; set; }
    public string IsHidden { get; set; }
    public string SaasEnabled { get; set; }
}
