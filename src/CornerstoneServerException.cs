using System;

/// <summary>
/// A non-zero code from the file server that the caller does not allow (see CornerstoneResult.CheckResult).
/// </summary>
public class CornerstoneServerException : Exception
{
    public CornerstoneServerException(int code, string message) : base(message)
    {
        Code = code;
    }

    public int Code { get; private set; }

    /// <summary>
    /// Logs the exception and records it as the server's last error, which ServerGetLastError returns.
    /// </summary>
    public static void HandleCornerstoneException(CornerstoneServerException exception)
    {
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        connection.LogException(exception);
        connection.SRTServer.SetLastError(exception.Code, exception.Message);
    }
}

/// <summary>
/// The server has no object where the portal expected one.
/// </summary>
public class CornerstoneServerInvalidServerStateException : CornerstoneServerException
{
    public CornerstoneServerInvalidServerStateException() : base(CornerstoneServer.SR_E_OTHER, "Invalid server state")
    {
    }
}
