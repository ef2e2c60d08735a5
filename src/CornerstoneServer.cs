/*
 * Wraps the Titan file-server interop calls for logon, logoff, password change, user lookup, user
 * parameters, disk quota and admin checks, and turns each server reply into a typed result object.
 * Most public entries forward to a private helper. The helper takes the per-request
 * CornerstoneServerConnection, builds a FileSystem from it, calls the server with the connection's
 * SRTSession, and maps ErrorCode 0 to success and chosen codes to failure values. Logon fills the
 * connection's session and user fields and saves them; later calls read that session, and logoff
 * clears it. Most exceptions are stored on the result and logged through the connection, so
 * callers test Value rather than catching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SRT.Titan.Interop;
using System.Web;

public static partial class CornerstoneServer
{
    public const string FX_DATACOL_FTCREATEDUTC = "ftCreateedUTC";
    public const string FX_DATACOL_FTMODIFIEDUTC = "ftModifiedUTC";
    public const string FX_DATACOL_FTACCESSEDUTC = "ftAccessedUTC";
    public const string FX_DATACOL_NAME = "Name";
    public const string FX_DATACOL_ATTR = "Attributes";

    /// <summary>
    /// These hold the same three strings as the FTCREATEDUTC, FTMODIFIEDUTC and FTACCESSEDUTC names
    /// above, so code using either name reaches the same column.
    /// </summary>
    public const string FX_DATACOL_CREATEDATE = "ftCreateedUTC";
    public const string FX_DATACOL_MODIFYDATE = "ftModifiedUTC"; 
    public const string FX_DATACOL_ACCESSDATE = "ftAccessedUTC";
    public const string FX_DATACOL_FILESIZE = "FileSize";
    public const string FX_DATACOL_PERMISSIONS = "Permissions";
    public const string FX_DATACOL_IS_VIRTUAL = "obIsVirt";

    /// <summary>
    /// Column names of quick-link ticket records. FXDB_CNAME_TICKET_EXPIRETYPE and
    /// FXDB_CNAME_TICKET_PASSWORD below carry the same strings as FXDB_CNAME_EXPIRETYPE and
    /// FXDB_CNAME_PASSWORD, so both names address one column.
    /// </summary>
    public const string FXDB_CNAME_SERVERID = "serverid";
    public const string FXDB_CNAME_TICKETID = "ticketid";
    public const string FXDB_CNAME_OWNERID = "ownerid";
    public const string FXDB_CNAME_RECIPIENTID = "recipientid";
    public const string FXDB_CNAME_TICKETDATE = "ticketdate";
    public const string FXDB_CNAME_EXPIRETYPE = "expiretype";
    public const string FXDB_CNAME_EXPIREUSES = "expireuses";
    public const string FXDB_CNAME_PASSWORD = "ticketstub";
    public const string FXDB_CNAME_ACCESSCOUNT = "accesscount";
    public const string FXDB_CNAME_AUTHREQUIRED = "authrequired";
    public const string FXDB_CNAME_QLPERMS = "qlperms";
    public const string FXDB_CNAME_USERTYPE = "usertype";
    public const string FXDB_CNAME_OBJECTGUID = "objectguid";
    public const string FXDB_CNAME_OBJECTHASH = "objecthash";
    public const string FXDB_CNAME_OBJECTNAME = "objectname";
    public const string FXDB_CNAME_PUBLINK = "publink";
    public const string FXDB_CNAME_EMAILME = "emailme";
    public const string FXDB_CNAME_EMAILRECIPIENT = "emailrecipient";
    public const string FXDB_CNAME_EMAILRECEIPT = "emailreceipt";
    public const string FXDB_CNAME_ISRECENT = "isrecent";
    public const string FXDB_CNAME_SHARENAME = "sharename";
    public const string FXDB_CNAME_OBJECTISDIR = "isdir";
    public const string FXDB_CNAME_QLUNC = "qlunc";
    public const string FXDB_CNAME_NAME = "name";
    public const string FXDB_CNAME_OBJECTISDELETED = "obIsDeleted";
    public const string FXDB_CNAME_TICKETTYPE = "tickettype";
    public const string FXDB_CNAME_DZ_FORMID = "dzformid";
    public const string FXDB_CNAME_TICKETNAME = "ticketname";
    public const string FXDB_CNAME_TICKET_EXPIRETYPE = "expiretype";
    public const string FXDB_CNAME_TICKET_EXPIREVALUE = "expirevalue";
    public const string FXDB_CNAME_TICKET_PASSWORD = "ticketstub";
    public const string FXDB_CNAME_EMAILTO = "emailto";
    public const string FXDB_CNAME_EMAILFROM = "emailfrom";
    public const string FXDB_CNAME_EMAILCC = "emailcc";
    public const string FXDB_CNAME_EMAILBCC = "emailbcc";
    public const string FXDB_CNAME_EMAILMSG = "emailmsg";
    public const string FXDB_CNAME_EMAILSUBJ = "emailsubj";

    /// <summary>
    /// Column names in user records. userLogon reads FullName and HomeDir from the logon record,
    /// userGetUserQuota reads DiskQuotaCnt, and userPasswordMaxAttemptsExceeded reads the two
    /// BadPass columns.
    /// </summary>
    public const string FXDB_USER_CNAME_ENABLED = "Enabled";
    public const string FXDB_USER_CNAME_FULLNAME = "FullName";
    public const string FXDB_USER_CNAME_HOMEDIR = "HomeDir";
    public const string FXDB_USER_CNAME_DISKQUOTA_COUNT = "DiskQuotaCnt";
    public const string FXDB_USER_CNAME_DISKQUOTA_FREESPACE = "QuotaFreeSpace";
    public const string FXDB_USER_CNAME_EMAIL = "EmailAddress";
    public const string FXDB_USER_CNAME_BAD_PASS_MAX_ATTEMPTS = "BadPass";
    public const string FXDB_USER_CNAME_BAD_PASS_VAL = "BadPassVal";
    public const string FXDB_USER_CNAME_ALLOW_BRANDING = "Brand_Enable";

    /// <summary>
    /// Values for the flags argument of FileSystem.Logon; the empty STANDARD value matches the
    /// default flags of UserLogon and userLogon.
    /// </summary>
    public const string FXNET_LOGIN_FLAG_STANDARD = "";
    public const string FXNET_LOGIN_FLAG_ISACTIVATED = "2";
    public const string FXNET_LOGIN_FLAG_RESETPASS = "3";

    /// <summary>
    /// The AD_HOC_ENABLED name here holds the same string as the private
    /// FX_REGVAL_SHARED_EFS_ADHOCENABLE constant, which userFindUsers uses to index the server
    /// parameters.
    /// </summary>
    public const string FXDB_SERVER_CNAME_NO_AUTOCOMPLETE = "WebUINoAutoComplete";
    public const string FXDB_SERVER_CNAME_AD_HOC_ENABLED = "EFSAdHocEnable";
    public const string FXDB_SERVER_CNAME_CHANGE_PASSWORD = "CanChangePwd";
    public const string FXDB_SERVER_CNAME_QSEND_DIR = "QSDataDir";

    private const string FX_REGVAL_SHARED_EFS_ENABLE = "EFSEnable";
    private const string FX_REGVAL_SHARED_EFS_AUTHREQUIRED = "EFSAuthRequired";
    /// <summary>
    /// userFindUsers reads this key from connection.SRTServer.Params, and only the exact string "1"
    /// there lets a typed email address be offered as a recipient.
    /// </summary>
    private const string FX_REGVAL_SHARED_EFS_ADHOCENABLE = "EFSAdHocEnable";
    private const string FX_REGVAL_SERVER_EFS_VIEWABLETYPES = "EFSViewableTypes";
    public const string FX_REGVAL_SHARED_QS_ENABLED = "QSEnabled";
    public const string FX_REGVAL_SHARED_DZ_ENABLED = "DZEnabled";
    /// <summary>
    /// userLogon copies this column from the logon record into connection.IsAdmin, and IsUserAdmin
    /// later tests that string for a "1".
    /// </summary>
    public const string FX_REGVAL_USER_ADMINROLE = "IsAdmin";

    /// <summary>
    /// Numeric log levels from 0 to 5, with the most severe level at 0.
    /// </summary>
    public const int SR_LOG_STATUS_FATAL = 0;
    public const int SR_LOG_STATUS_ERROR = 1;
    public const int SR_LOG_STATUS_WARNING = 2;
    public const int SR_LOG_STATUS_SUCCESS = 3;
    public const int SR_LOG_STATUS_INFO = 4;
    public const int SR_LOG_STATUS_DEBUG = 5;

    public const int STGM_READ = 0;
    public const int STGM_WRITE = 1;
    public const int STGM_READWRITE = 2;

    /// <summary>
    /// Error codes of the file server that callers allow or test for.
    /// </summary>
    public const int SR_E_FINDFIRST = 5130;
    public const int SR_E_BADPATH = 5131;
    public const int SR_E_FILENOTFOUND = 5132;
    public const int SR_E_FX_WEBUI_LIST_FAILED = 5133;
    public const int SR_E_EOR = 5134;
    public const int SR_E_OTHER = 5199;

    /// <summary>
    /// Quick-link permission values, joined with commas in the qlperms column of a new link.
    /// </summary>
    public const string CORNER_QUICKLINK_PERM_VIEW = "1";
    public const string CORNER_QUICKLINK_PERM_DOWNLOAD = "2";
    public const string CORNER_QUICKLINK_PERM_DELETE = "4";

    public const string CORNER_USER_DEFAULT_DOMAIN = "DEFAULT";
    /// <summary>
    /// 65536 bytes, which is 64 KiB.
    /// </summary>
    public const int CORNER_UPLOAD_BUFFER_SIZE = 65536;

    public const string SESSION_SERVER_QUICKLINK_VIEW = "QuickLinkView";
    public const string SESSION_SERVER_QUICKLINK_VIEW_AUTHENTICATION_STATE = "QuickLinkViewAuthenticationState";
    public const string SESSION_SERVER_QUICKLINK_VIEW_AUTHENTICATED = "QuickLinkViewAuthenticated";
    public const string SESSION_SERVER_QUICKLINK_VIEW_AUTHENTICATED_AD_HOC = "QuickLinkViewAuthenticatedAdHoc";

    /// <summary>
    /// The tickettype column of a quick link; quick sends are written as the literal 1.
    /// </summary>
    public enum CornerstoneTicketType { QuickLink = 0 }

    /// <summary>
    /// The result object created first is replaced by the one userLogon returns, so all state
    /// changes happen in that helper.
    /// </summary>
    public static CornerstoneLogonResult UserLogon(string username, string password, string address, string flags = "")
    {
        var result = new CornerstoneLogonResult();

        result = userLogon(username, password, address, flags);

        return result;
    }
    
    public static CornerstoneLogoffResult UserLogoff()
    {
        var result = new CornerstoneLogoffResult();

        result = userLogoff();

        return result;
    }

    /// <summary>
    /// Changes the password of the user behind the current session; the old password is sent along
    /// with the new one for the server to check.
    /// </summary>
    public static CornerstoneResetPasswordResult UserResetPassword(string oldPassword, string newPassword)
    {
        var result = new CornerstoneResetPasswordResult();

        result = userResetPassword(oldPassword, newPassword);

        return result;
    }

    /// <summary>
    /// Runs a prefix search through userFindUsers, which appends "*" to the search text.
    /// </summary>
    public static CornerstoneFindUserResult UserFindUser(string search)
    {
        var result = new CornerstoneFindUserResult();

        result = userFindUsers(search);

        return result;
    }

    /// <summary>
    /// Works in two steps. userGetUserId first resolves the username to a user id, and only on
    /// success is that id passed to userGetParamater with a null session, which means the current
    /// session is used. If the lookup fails, the failed lookup result is returned as is, so its
    /// UserParameterValue holds no parameter.
    /// </summary>
    public static CornerstoneLookupUserParameterResult UserGetParameter(string parameter, string username)
    {
        CornerstoneLookupUserParameterResult result = null;

        result = userGetUserId(username);

        if (result.Value == CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserSucceeded)
        {
            result = userGetParamater(parameter, result.UserParameterValue, null);
        }

        return result;
    }
    
    /// <summary>
    /// Reads one parameter for a known user id. A caller may supply a session other than the
    /// current one, and that session also becomes part of the cache key inside userGetParamater.
    /// </summary>
    public static CornerstoneLookupUserParameterResult UserGetParameterByUserId(string parameter, string userId, string sessionId = null)
    {
        CornerstoneLookupUserParameterResult result = null;

        result = userGetParamater(parameter, userId, sessionId);

        return result;
    }
    
    public static CornerstoneUserQuotaResult UserGetQuota()
    {
        CornerstoneUserQuotaResult result = null;

        result = userGetUserQuota();

        return result;
    }
    /// <summary>
    /// Forwards the quick-link credentials to userQuickLinkLogon. On success, the new session id
    /// comes back in result.SessionId and is not stored on the connection.
    /// </summary>
    public static CornerstoneQuickLinkLogonResult UserQuickLinkLogon(string quickLinkId, string ownerId, string recipientId, string password, string address)
    {
        CornerstoneQuickLinkLogonResult result = new CornerstoneQuickLinkLogonResult();

        result = userQuickLinkLogon(quickLinkId, ownerId, recipientId, password, address);

        return result;
    }

    /// <summary>
    /// Reads several parameters of the current session's own user in one server call.
    /// </summary>
    public static CornerstoneLookupUserParametersResult UserGetParameters(List<string> parameters)
    {
        CornerstoneLookupUserParametersResult result = null;

        result = userGetParameters(parameters);

        return result;
    }

    /// <summary>
    /// Ends the server session and then clears both SRTSession and SRTQuickSendSession on the
    /// connection. The clearing runs whenever the FileSystem could be built, even if the server
    /// returned a non-zero ErrorCode, so the local session is dropped either way.
    /// </summary>
    private static CornerstoneLogoffResult userLogoff()
    {
        var result = new CornerstoneLogoffResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();

            if (fileSystem != null)
            {
                IServerAPIResult serverResult = fileSystem.Logoff(connection.SRTSession);

                if (serverResult.ErrorCode == 0)
                {
                    result.Value = CornerstoneLogoffResult.CornerstoneLogoffResultValue.LogoffSucceeded;
                }
                else
                {
                    result.Value = CornerstoneLogoffResult.CornerstoneLogoffResultValue.LogoffFailed;
                }

                // Clearing happens after the server call because Logoff still needs the session
                // id.
                connection.SRTSession = null;
                connection.SRTQuickSendSession = null;

                result.ServerResult = serverResult;
            }
        }
        catch (Exception x)
        {
            result.Value = CornerstoneLogoffResult.CornerstoneLogoffResultValue.LogoffFailed;
            result.Exception = x;
			
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// ErrorCode 0 maps to success and codes 5001 and 5101 map to ResetPasswordFailed. Any other
    /// non-zero code leaves Value as the freshly built result holds it, so callers should also
    /// check ServerResult.ErrorCode.
    /// </summary>
    private static CornerstoneResetPasswordResult userResetPassword(string oldPassword, string newPassword)
    {
        var result = new CornerstoneResetPasswordResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();

            if (fileSystem != null)
            {
                IServerAPIResult serverResult = fileSystem.UserSetPassword(connection.SRTSession, oldPassword, newPassword);

                result.ServerResult = serverResult;

                if (serverResult.ErrorCode == 0)
                {
                    result.Value = CornerstoneResetPasswordResult.CornerstoneResetPasswordResultValue.ResetPasswordSucceeded;
                }
                else
                {
                    switch (serverResult.ErrorCode)
                    {
                        case 5001:
                        case 5101:
                            result.Value = CornerstoneResetPasswordResult.CornerstoneResetPasswordResultValue.ResetPasswordFailed;
                            break;
                    }
                }

                result.ServerResult = serverResult;
            }
        }
        catch (Exception x)
        {
            result.Value = CornerstoneResetPasswordResult.CornerstoneResetPasswordResultValue.ResetPasswordFailed;
            result.Exception = x;
			
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Logs a user on and, on success, fills the shared connection with the session and user fields
    /// from the returned DataRecord, then saves it. On failure, known codes map to specific values,
    /// and a bad-password count at or above its limit overrides the value with
    /// LogonMaximumExceeded.
    /// </summary>
    private static CornerstoneLogonResult userLogon(string username, string password, string address, string flags = "")
    {
        var result = new CornerstoneLogonResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();

            if (fileSystem != null)
            {
                IServerAPIResult serverResult;
                
                // The last argument is 1 when the request URL scheme is https and 0 otherwise,
                // since Convert.ToInt16 maps true to 1 and false to 0. This line needs a live
                // HttpContext; without one the exception lands in the catch block as LogonFailed.
                serverResult = fileSystem.Logon(username, password, address, flags, Convert.ToInt16(System.Web.HttpContext.Current.Request.Url.Scheme.ToLower() == "https"));
                
                result.ServerResult = serverResult;

                if (serverResult.ErrorCode == 0)
                {
                    // If Result is not a DataRecord, the connection fields are left unset, but the
                    // logon still counts as succeeded and the connection is saved.
                    var dr = serverResult.Result as DataRecord;

                    if (dr != null)
                    {
                        connection.SRTSession = Convert.ToString(dr["SessionId"]);
                        connection.CurrentUserId = Convert.ToString(dr["UserId"]);
                        connection.CurrentUsername = Convert.ToString(dr["Username"]);
                        connection.CurrentFullName = Convert.ToString(dr[FXDB_USER_CNAME_FULLNAME]);
                        connection.CurrentHomeDirectory = Convert.ToString(dr[FXDB_USER_CNAME_HOMEDIR]);
                        connection.IsAdmin = Convert.ToString(dr[FX_REGVAL_USER_ADMINROLE]);
                        connection.IsHidden = Convert.ToString(dr["IsHidden"]);
                        connection.SaasEnabled = Convert.ToString(dr["SaasEnabled"]);

                        // A user with no full name is shown by username, so CurrentFullName is
                        // never empty after a record was read.
                        if (String.IsNullOrEmpty(connection.CurrentFullName))
                            connection.CurrentFullName = connection.CurrentUsername;
                    }

                    result.Value = CornerstoneLogonResult.CornerstoneLogonResultValue.LogonSucceeded;

                    // Saving the connection is what makes the new session visible to later calls
                    // through GetCurrentConnection, so this must follow the field assignments.
                    CornerstoneServerConnection.SaveCurrentConnection(connection);
                }
                else
                {
                    // Codes not listed here leave Value at the value the new result object holds,
                    // unless the lockout check below replaces it.
                    switch (serverResult.ErrorCode)
                    {
                        case 5116://USER_ACCESS_EXPIRED
                            result.Value = CornerstoneLogonResult.CornerstoneLogonResultValue.LogonFailedExpired;
                            break;
                        case 5115://USER_IS_DISABLED
                            result.Value = CornerstoneLogonResult.CornerstoneLogonResultValue.LogonFailedDisabled;
                            break;
                        case 5001:
                        case 5101:
                            result.Value = CornerstoneLogonResult.CornerstoneLogonResultValue.LogonFailed;
                            break;
                    }

                    // This check runs after every failed logon, whatever the code, and makes two
                    // more server calls that use the connection's current session, which may be
                    // empty at this point.
                    if (userPasswordMaxAttemptsExceeded(username))
                    {
                        result.Value = CornerstoneLogonResult.CornerstoneLogonResultValue.LogonMaximumExceeded;
                    }
                }

                result.ServerResult = serverResult;
            }
        }
        catch (Exception x)
        {
            result.Value = CornerstoneLogonResult.CornerstoneLogonResultValue.LogonFailed;
            result.Exception = x;
			
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Sends the quick-link id, owner, recipient and password to the server. On ErrorCode 0, Result
    /// is cast straight to string as the new session id. For codes 5001, 5101, 5110 and 5128,
    /// Result is instead taken as the error message text. Other codes set neither value.
    /// </summary>
    private static CornerstoneQuickLinkLogonResult userQuickLinkLogon(string quickLinkId, string ownerId, string recipientId, string password, string address)
    {
        var result = new CornerstoneQuickLinkLogonResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();

            if (fileSystem != null)
            {
                IServerAPIResult serverResult;
                
                // Same https flag as in userLogon: 1 for an https request and 0 otherwise.
                serverResult = fileSystem.QuickLinkLogon(quickLinkId, ownerId, recipientId,
                    password, address, Convert.ToInt16(System.Web.HttpContext.Current.Request.Url.Scheme.ToLower() == "https"));
                
                result.ServerResult = serverResult;

                if (serverResult.ErrorCode == 0)
                {
                    result.Value = CornerstoneQuickLinkLogonResult.CornerstoneQuickLinkLogonResultValue.LogonSucceeded;
                    // A Result that is not a string makes this cast throw, which the catch turns
                    // into LogonFailed.
                    result.SessionId = (string)serverResult.Result;
                }
                else
                {
                    switch (serverResult.ErrorCode)
                    {
                        case 5001:
                        case 5101:
                        case 5110:
                        case 5128:
                            result.Value = CornerstoneQuickLinkLogonResult.CornerstoneQuickLinkLogonResultValue.LogonFailed;
                            result.ErrorMessage = (string)serverResult.Result;
                            break;
                    }
                }

                result.ServerResult = serverResult;
            }
        }
        catch (Exception x)
        {
            result.Value = CornerstoneQuickLinkLogonResult.CornerstoneQuickLinkLogonResultValue.LogonFailed;
            result.Exception = x;

            connection.LogException(x);
        }

        return result;
    }
    
    /// <summary>
    /// Returns true only when the user id resolves and both BadPass and BadPassVal are non-empty,
    /// with the count at or above the limit. For example, BadPass "3" with BadPassVal "3" gives
    /// true, and "3" with "2" gives false. A non-numeric value makes Convert.ToInt32 throw, and
    /// nothing here catches it.
    /// </summary>
    private static Boolean userPasswordMaxAttemptsExceeded(string username)
    {
        bool max = false;

        var lookup = userGetUserId(username);

        if (lookup.Value == CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserSucceeded)
        {
            string badPassMaxAttempts = userFindUserParameter(lookup.UserParameterValue, FXDB_USER_CNAME_BAD_PASS_MAX_ATTEMPTS);
            string badPassVal = userFindUserParameter(lookup.UserParameterValue, FXDB_USER_CNAME_BAD_PASS_VAL);

            if (!String.IsNullOrEmpty(badPassMaxAttempts) && !String.IsNullOrEmpty(badPassVal))
            {
                int maxAttempts = Convert.ToInt32(badPassMaxAttempts);
                int badAttempts = Convert.ToInt32(badPassVal);

                if (badAttempts >= maxAttempts)
                    max = true;
            }
        }

        return max;
    }

    /// <summary>
    /// Resolves a username to its user id by asking the server to look it up, then parsing the
    /// comma list into id and name pairs. Only an entry whose username equals the input exactly,
    /// compared case-sensitively with ==, counts. For example, a reply "7,alice,9,alicia" for
    /// "alice" yields id "7".
    /// </summary>
    private static CornerstoneLookupUserParameterResult userGetUserId(string username)
    {
        var result = new CornerstoneLookupUserParameterResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();

            if (fileSystem != null)
            {
                IServerAPIResult serverResult = fileSystem.UserLookup(connection.SRTSession, username);

                result.ServerResult = serverResult;

                if (serverResult.ErrorCode == 0)
                {
                    var values = userParseUserLookupResults((string)serverResult.Result);
                    // The server may return several partial matches, so the exact-name Find
                    // decides success rather than ErrorCode alone.
                    var lookup = values.Find(l => l.Username == username);

                    if (lookup != null)
                    {
                        result.UserParameterValue = lookup.UserId;
                        result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserSucceeded;
                    }
                    else
                    {
                        result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserFailed;
                    }
                }
                else
                {
                    result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserFailed;
                }

                result.ServerResult = serverResult;
            }
        }
        catch (Exception x)
        {
            result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserFailed;
            result.Exception = x;
			
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Reads DiskQuota, DiskQuotaCnt and DiskQuotaUsed from the quota record and derives the free
    /// space and used percentage. For example, a count of "1000" and used "250" give a free space
    /// of 750 and 25 percent. A zero quota size gives 0 percent and avoids dividing by zero.
    /// </summary>
    private static CornerstoneUserQuotaResult userGetUserQuota()
    {
        var result = new CornerstoneUserQuotaResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();

            if (fileSystem != null)
            {
                IServerAPIResult serverResult = fileSystem.UserGetQuota(connection.SRTSession);

                if (serverResult.ErrorCode == 0)
                {
                    DataRecord record = serverResult.Result as DataRecord;
                    // HasQuotaEnabled is true only for the exact string "1". A value that is not a
                    // string becomes null through the as cast, which reads as disabled.
                    String quotaEnabled = record["DiskQuota"] as String;
                    result.HasQuotaEnabled = quotaEnabled == "1";

                    String countStr = record[FXDB_USER_CNAME_DISKQUOTA_COUNT] as String;
                    String usedStr = record["DiskQuotaUsed"] as String;

                    // Convert.ToInt64 of a null string returns 0, so missing count or used columns
                    // give zeros rather than an exception.
                    result.QuotaDiskSpace = Convert.ToInt64(countStr);
                    result.QuotaUsedSpace = Convert.ToInt64(usedStr);
                    result.QuotaFreeSpace = Convert.ToInt64(countStr) - Convert.ToInt64(usedStr);


                    if (result.QuotaDiskSpace != 0)
                    {
                        // Convert.ToInt32 rounds halves to the even integer, so 125 used of 1000
                        // gives 12.5, which becomes 12, while 135 of 1000 gives 14. Usage beyond
                        // the quota gives more than 100, and the free space then goes negative.
                        result.QuotaUsedPercentage = Convert.ToInt32(Convert.ToDouble(((double)result.QuotaUsedSpace / 
                                                                        (double)result.QuotaDiskSpace)) * 100);
                    }
                    else result.QuotaUsedPercentage = 0;
                    

                    result.Value = CornerstoneUserQuotaResult.CornerstoneUserQuotaResultValue.QuotaSucceeded;
                }
                else
                {
                    result.Value = CornerstoneUserQuotaResult.CornerstoneUserQuotaResultValue.QuotaFailed;
                }

                result.ServerResult = serverResult;
            }
        }
        catch (Exception x)
        {
            result.Value = CornerstoneUserQuotaResult.CornerstoneUserQuotaResultValue.QuotaFailed;
            result.Exception = x;
			
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Reads one named parameter for a user id and caches the value in the ASP.NET session for
    /// later calls. On a cache miss, it builds an empty data row holding just the parameter name,
    /// asks the server to fill it, and stores the answer. On a hit, it returns the stored string
    /// without a server call.
    /// </summary>
    private static CornerstoneLookupUserParameterResult userGetParamater(string parameter, string userId, string sessionId = null)
    {
        var result = new CornerstoneLookupUserParameterResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();

            if (fileSystem != null)
            {
                // A null sessionId concatenates as empty, so the key ends with a dot. For example,
                // parameter EmailAddress for user 42 gives "UserParams.EmailAddress.42.".
                string userParams = "UserParams." + parameter + "." + userId + "." + sessionId;
                IServerAPIResult serverResult = null;
                DataRecord dr;

                // The cache key holds the parameter name, the user and the session passed in. A
                // null value is never cached, because storing null leaves the key looking empty;
                // an empty string is cached.
                if (HttpContext.Current.Session[userParams] == null)
                {
                    // The row handed to GetUserParams names the one parameter wanted, with an
                    // empty value for the server to fill.
                    serverResult = (ServerAPIResult)fileSystem.QuickLinkCreateDataRow();
                    dr = serverResult.Result as DataRecord;
                    dr.SetValue(parameter, "");

                    // A null sessionId falls back to the connection's current session.
                    serverResult = fileSystem.GetUserParams(sessionId == null ? connection.SRTSession : sessionId, userId, dr, Convert.ToInt16(false));

                    result.ServerResult = serverResult;

                    if (serverResult.ErrorCode == 0)
                    {
                        dr = serverResult.Result as DataRecord;
                        result.UserParameterValue = dr[parameter] as String;
                        result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserSucceeded;
                        HttpContext.Current.Session[userParams] = result.UserParameterValue;
                    }
                    else
                    {
                        result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserFailed;
                    }
                }
                else
                {
                    // On the cached path, this row-creation result becomes result.ServerResult, so
                    // ServerResult then describes no parameter lookup.
                    serverResult = (ServerAPIResult)fileSystem.QuickLinkCreateDataRow();

                    result.UserParameterValue = HttpContext.Current.Session[userParams] as String;
                    result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserSucceeded;
                }

                result.ServerResult = serverResult;
            }
        }
        catch (Exception x)
        {
            result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserFailed;
            result.Exception = x;
			
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Fetches the current session user's whole parameter record once, using an empty user id and
    /// no template row. It then copies each requested name into UserParameterValues. A name listed
    /// twice simply writes the same key again. The FileSystem is used without a null check, so a
    /// null one fails here and is caught as LookupUserFailed.
    /// </summary>
    private static CornerstoneLookupUserParametersResult userGetParameters(List<string> parameters)
    {
        var result = new CornerstoneLookupUserParametersResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();
            IServerAPIResult serverResult = fileSystem.GetUserParams(connection.SRTSession, "", null, Convert.ToInt32(false));

            // The record is read before ErrorCode is checked but is only used on success.
            DataRecord dr = serverResult.Result as DataRecord;

            if (serverResult.ErrorCode == 0)
            {
                foreach (string p in parameters)
                {
                    result.UserParameterValues[p] = Convert.ToString(dr[p]);
                }
                result.Value = CornerstoneLookupUserParametersResult.CornerstoneLookupUserParametersResultValue.LookupUserSucceeded;
            }
            else
            {
                result.Value = CornerstoneLookupUserParametersResult.CornerstoneLookupUserParametersResultValue.LookupUserFailed;
            }

            result.ServerResult = serverResult;
        }
        catch (Exception x)
        {
            result.Value = CornerstoneLookupUserParametersResult.CornerstoneLookupUserParametersResultValue.LookupUserFailed;
            result.Exception = x;
			
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Unlike userGetUserId, this returns the server's raw comma-separated id and name list
    /// unparsed in UserParameterValue, so callers must split it themselves.
    /// </summary>
    public static CornerstoneLookupUserParameterResult userLookupUser(string search)
    {
        var result = new CornerstoneLookupUserParameterResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();
            var serverResult = fileSystem.UserLookup(connection.SRTSession, search);

            result.ServerResult = serverResult;

            if (serverResult.ErrorCode == 0)
            {
                result.UserParameterValue = Convert.ToString(serverResult.Result);
                result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserSucceeded;
            }
            else
            {
                result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserFailed;
            }

            result.ServerResult = serverResult;
        }
        catch (Exception x)
        {
            result.Value = CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserFailed;
            result.Exception = x;
			
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Searches for users whose names start with the given text by appending "*", so "jo" is sent
    /// as "jo*". Each id and name pair from the reply becomes a dictionary whose "id" and "text"
    /// both hold the username. With ad hoc sharing enabled, a search text that is a valid email
    /// address is added as one more entry, unless an entry with the same text exists.
    /// </summary>
    public static CornerstoneFindUserResult userFindUsers(string search)
    {
        var result = new CornerstoneFindUserResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();
            string searchWild = search + "*";
            IServerAPIResult serverResult = fileSystem.UserLookup(connection.SRTSession, searchWild);

            result.ServerResult = serverResult;

            // A CornerstoneServerException raised while checking the result is passed to
            // HandleCornerstoneException. In that case Value is not set here, and the result built
            // so far is returned.
            CornerstoneResult.CheckResult(serverResult);

            if (serverResult.ErrorCode == 0)
            {
                result.Value = CornerstoneFindUserResult.CornerstoneFindUserResultValue.FindUserSucceeded;

                // The reply is read two items at a time, id then username. For example,
                // "1,jdoe,2,jsmith" gives entries for jdoe and jsmith. Empty items are dropped
                // before pairing, so an empty field shifts the pairs that follow it.
                var retval = Convert.ToString(serverResult.Result).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                
                for (int x = 0; x < retval.Length; x += 2)
                {
                    
                    var name = retval[x];
                    var username = retval[x + 1];
                    var user = new Dictionary<string, string>();
                    user["id"] = username;
                    user["text"] = username;
                    result.Users.Add(user);
                }

                if (((Params)connection.SRTServer.Params)[FX_REGVAL_SHARED_EFS_ADHOCENABLE] == "1")
                {
                    CornerstoneServerEmailValidator validator = new CornerstoneServerEmailValidator();

                    if (validator.IsValidEmail(search))
                    {
                        var user = new Dictionary<string, string>();
                        user["id"] = search;
                        user["text"] = search;
                        // The duplicate test compares text exactly, so an address already returned
                        // as a username is not listed twice.
                        if (result.Users.FindAll(u => u["text"] == search).Count == 0)
                        {
                            result.Users.Add(user);
                        }
                    }
                }
            }
            else
            {
                CornerstoneResult.CheckResult(serverResult);
            }
        }
        catch (CornerstoneServerException x)
        {
            CornerstoneServerException.HandleCornerstoneException(x);
        }
        catch (Exception x)
        {
            result.Value = CornerstoneFindUserResult.CornerstoneFindUserResultValue.FindUserFailed;
            result.Exception = x;

			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Returns one parameter of a user as a string, or the empty string when the server reports an
    /// error or an exception occurs. Unlike userGetParamater, this always asks the server, never
    /// uses the session cache, and always uses the connection's current session.
    /// </summary>
    private static string userFindUserParameter(string userId, string parameter)
    {
        var result = "";
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fileSystem = connection.CreateFileSystem();
            IServerAPIResult serverResult = fileSystem.QuickLinkCreateDataRow();
            DataRecord dr = serverResult.Result as DataRecord;
            dr.SetValue(parameter, "");

            serverResult = fileSystem.GetUserParams(connection.SRTSession, userId, dr, Convert.ToInt16(false));

            if (serverResult.ErrorCode == 0)
            {
                dr = serverResult.Result as DataRecord;
                result = Convert.ToString(dr[parameter]);
            }

            // Checking runs after the value is read, so a server error can still reach
            // HandleCornerstoneException through the catch below while result stays empty.
            CornerstoneResult.CheckResult(serverResult);
        }
        catch (CornerstoneServerException x)
        {
            CornerstoneServerException.HandleCornerstoneException(x);
        }
        catch (Exception x)
        {
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Turns a comma list of alternating user ids and usernames into lookup objects, dropping empty
    /// items before pairing. For example, "7,alice,9,bob" gives (7, alice) and (9, bob). An odd
    /// number of items makes the last items[x + 1] read go out of range.
    /// </summary>
    private static List<CornerstoneUserLookup> userParseUserLookupResults(string results)
    {
        List<CornerstoneUserLookup> values = new List<CornerstoneUserLookup>();

        string[] items = results.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        for (int x = 0; x < items.Length; x += 2)
        {
            CornerstoneUserLookup val = new CornerstoneUserLookup();
            val.UserId = items[x];
            val.Username = items[x + 1];
            values.Add(val);
        }

        return values;
    }
    
    /// <summary>
    /// Reports admin status from the IsAdmin string saved on the connection at logon, without a
    /// server call. It succeeds only when a user id is present, that is after a successful logon in
    /// this connection. A null IsAdmin with a user id set throws inside the try and yields
    /// IsAdminFailed.
    /// </summary>
    public static CornerstoneUserIsAdminResult IsUserAdmin()
    {
        var result = new CornerstoneUserIsAdminResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            if (!String.IsNullOrEmpty(connection.CurrentUserId))
            {
                // The test is a substring check for "1" on the stored text.
                result.IsAdmin = connection.IsAdmin.Contains("1");
                result.Value = CornerstoneUserIsAdminResult.CornerstoneUserIsAdminResultValue.IsAdminSucceeded;
            }
            else
            {
                result.Value = CornerstoneUserIsAdminResult.CornerstoneUserIsAdminResultValue.IsAdminFailed;
            }
        }
        catch (Exception x)
        {
            result.Value = CornerstoneUserIsAdminResult.CornerstoneUserIsAdminResultValue.IsAdminFailed;
            result.Exception = x;
			
			connection.LogException(x);
        }

        return result;
    }

    /// <summary>
    /// Passes every argument unchanged to quickLinkCreate. The permissions text is meant to hold
    /// the quick-link permission values declared above, joined with commas.
    /// </summary>
    public static CornerstoneCreateQuickLinkResult QuickLinkCreate(string path, string permissions, string users, string from,
        bool emailMe, bool emailRecipient, bool returnReceipt, string message, string expireyType, string expireyInfo)
    {
        var result = new CornerstoneCreateQuickLinkResult();

        result = quickLinkCreate(path, permissions, users, from, emailMe, emailRecipient, returnReceipt, message,
            expireyType, expireyInfo);

        return result;
    }

    /// <summary>
    /// Forwards the path to quickLinkDelete and returns its result.
    /// </summary>
    public static CornerstoneDeleteQuickLinkResult QuickLinkDelete(string path)
    {
        var result = new CornerstoneDeleteQuickLinkResult();

        result = quickLinkDelete(path);

        return result;
    }
}
