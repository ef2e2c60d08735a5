/*
 * Result types returned to the portal's callers, which the API handler writes out as JSON with
 * Newtonsoft's defaults: public fields and properties, and enums as numbers. A member's position
 * in an enum therefore fixes the number the client sees, and the first member (0) is what an unset
 * Value holds. Most enums put the failure first, so a result whose Value was never set reads as
 * failed. CheckResult is the shared gate that turns a server error code into a
 * CornerstoneServerException.
 */
using System;
using System.Collections.Generic;
using SRT.Titan.Interop;

/// <summary>
/// Base of the results the portal returns: the server's answer and any exception caught.
/// </summary>
public class CornerstoneResult
{
    /// <summary>
    /// The raw answer from the file server, kept alongside the interpreted Value.
    /// </summary>
    public IServerAPIResult ServerResult { get; set; }
    public Exception Exception { get; set; }

    /// <summary>
    /// The base only checks for a caught exception; subclasses may widen it, as the
    /// lookup-parameter result does. Being a public property, it is serialized too.
    /// </summary>
    public virtual bool HasError
    {
        get { return Exception != null; }
    }

    /// <summary>
    /// A null result throws nothing; a non-zero code that is not allowed throws
    /// CornerstoneServerException with the server's message for it.
    /// </summary>
    public static void CheckResult(IServerAPIResult result, params int[] allowedCodes)
    {
        // A null result passes silently, as if the server had answered 0.
        if (result != null)
            CheckResult(result.ErrorCode, allowedCodes);
    }

    /// <summary>
    /// Code 0 always passes. A non-zero code passes only if listed, e.g. CheckResult(5123, 5123)
    /// returns but CheckResult(5124, 5123) throws; with no allowed codes every non-zero code
    /// throws. allowedCodes must not be null, as Array.IndexOf throws on null.
    /// </summary>
    public static void CheckResult(int errorCode, params int[] allowedCodes)
    {
        if (errorCode != 0 && Array.IndexOf(allowedCodes, errorCode) < 0)
        {
            // The message comes from the current connection's server object, so this needs
            // HttpContext.Current with a session.
            CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
            throw new CornerstoneServerException(errorCode, connection.SRTServer.GetErrorMessage(errorCode));
        }
    }
}

public class CornerstoneLogonResult : CornerstoneResult
{
    /// <summary>
    /// LogonFailed is 0, so a result never given a Value reads as failed.
    /// </summary>
    public enum CornerstoneLogonResultValue { LogonFailed, LogonSucceeded, LogonFailedExpired, LogonFailedDisabled, LogonMaximumExceeded }
    public CornerstoneLogonResultValue Value { get; set; }
}

public class CornerstoneLogoffResult : CornerstoneResult
{
    public enum CornerstoneLogoffResultValue { LogoffFailed, LogoffSucceeded }
    public CornerstoneLogoffResultValue Value { get; set; }
}

public class CornerstoneResetPasswordResult : CornerstoneResult
{
    public enum CornerstoneResetPasswordResultValue { ResetPasswordFailed, ResetPasswordSucceeded }
    public CornerstoneResetPasswordResultValue Value { get; set; }
}

public class CornerstoneFindUserResult : CornerstoneResult
{
    public enum CornerstoneFindUserResultValue { FindUserFailed, FindUserSucceeded }
    public CornerstoneFindUserResultValue Value { get; set; }
    /// <summary>
    /// Created empty so the JSON holds [] rather than null when no user is found.
    /// </summary>
    public List<Dictionary<string, string>> Users = new List<Dictionary<string, string>>();
}

public class CornerstoneLookupUserParameterResult : CornerstoneResult
{
    public enum CornerstoneLookupUserResultValue { LookupUserFailed, LookupUserSucceeded }
    public CornerstoneLookupUserResultValue Value { get; set; }
    public string UserParameterValue { get; set; }

    /// <summary>
    /// A lookup can fail without an exception; this makes HasError report that as well.
    /// </summary>
    public override bool HasError
    {
        get { return base.HasError || Value == CornerstoneLookupUserResultValue.LookupUserFailed; }
    }
}

public class CornerstoneLookupUserParametersResult : CornerstoneResult
{
    public enum CornerstoneLookupUserParametersResultValue { LookupUserFailed, LookupUserSucceeded }
    public CornerstoneLookupUserParametersResultValue Value { get; set; }
    /// <summary>
    /// Starts empty, so a failed lookup serializes as {}.
    /// </summary>
    public Dictionary<string, string> UserParameterValues = new Dictionary<string, string>();
}

public class CornerstoneUserQuotaResult : CornerstoneResult
{
    public enum CornerstoneUserQuotaResultValue { QuotaFailed, QuotaSucceeded }
    public CornerstoneUserQuotaResultValue Value { get; set; }
    public bool HasQuotaEnabled { get; set; }
    public long QuotaDiskSpace { get; set; }
    public long QuotaUsedSpace { get; set; }
    public long QuotaFreeSpace { get; set; }
    public int QuotaUsedPercentage { get; set; }
}

public class CornerstoneQuickLinkLogonResult : CornerstoneResult
{
    public enum CornerstoneQuickLinkLogonResultValue { LogonFailed, LogonSucceeded }
    public CornerstoneQuickLinkLogonResultValue Value { get; set; }
    /// <summary>
    /// When Value is LogonSucceeded and this is non-empty, ApiHandler makes it the connection's
    /// server session.
    /// </summary>
    public string SessionId { get; set; }
    public string ErrorMessage { get; set; }
}

public class CornerstoneUserIsAdminResult : CornerstoneResult
{
    public enum CornerstoneUserIsAdminResultValue { IsAdminFailed, IsAdminSucceeded }
    public CornerstoneUserIsAdminResultValue Value { get; set; }
    public bool IsAdmin { get; set; }
}

public class CornerstoneCreateQuickLinkResult : CornerstoneResult
{
    // Succeeded comes first: quickLinkCreate only ever sets the failure.
    public enum CornerstoneCreateQuickLinkResultValue { CreateQuickLinkSucceeded, CreateQuickLinkFailed }
    /// <summary>
    /// Here 0 means success in the JSON, unlike most results in this file.
    /// </summary>
    public CornerstoneCreateQuickLinkResultValue Value { get; set; }
    public string PublicLink { get; set; }
    public string QuickLinkId { get; set; }
}

public class CornerstoneDeleteQuickLinkResult : CornerstoneResult
{
    public enum CornerstoneDeleteQuickLinkResultValue { DeleteQuickLinkFailed, DeleteQuickLinkSucceeded }
    public CornerstoneDeleteQuickLinkResultValue Value { get; set; }
}

public class CornerstoneResolveQuickLinkUrlResult : CornerstoneResult
{
    public enum CornerstoneResolveQuickLinkUrlResultValue { ResolveQuickLinkFailed, ResolveQuickLinkSucceeded }
    public CornerstoneResolveQuickLinkUrlResultValue Value { get; set; }
    public string QuickLinkUrl { get; set; }
}

public class CornerstoneResolveQuickLinkResult : CornerstoneResult
{
    public enum CornerstoneResolveQuickLinkResultValue { ResolveQuickLinkFailed, ResolveQuickLinkSucceeded }
    public CornerstoneResolveQuickLinkResultValue Value { get; set; }
    public int TicketType { get; set; }
    public string QuickLinkId { get; set; }
    public string OwnerId { get; set; }
    public string RecipientId { get; set; }
    public string TicketDate { get; set; }
    public string ExpireType { get; set; }
    public string ExpireUses { get; set; }
    public string TicketStub { get; set; }
    public string AccessCount { get; set; }
    public string Description { get; set; }
    public string Permissions { get; set; }
    public string IsDirectory { get; set; }
    public string UserType { get; set; }
    public string ObjectId { get; set; }
    public string ObjectHash { get; set; }
    public string ObjectName { get; set; }
    public string TranslatedPath { get; set; }
    public string QuickLinkUNC { get; set; }
    /// <summary>
    /// ApiHandler takes this as the download file name when the download path is a link's root.
    /// </summary>
    public string Name { get; set; }
}

/// <summary>
/// Each link is a dictionary of its record's columns (ticketid, recipientid, qlperms, ...).
/// </summary>
public class CornerstoneEnumerateQuickLinkResult : CornerstoneResult
{
    public enum CornerstoneEnumerateQuickLinkResultValue { EnumerateQuickLinkFailed, EnumerateQuickLinkSucceeded }
    public CornerstoneEnumerateQuickLinkResultValue Value { get; set; }
    /// <summary>
    /// Starts empty, so a failed or empty enumeration serializes as [].
    /// </summary>
    public List<Dictionary<string, string>> QuickLinks = new List<Dictionary<string, string>>();
}

public class CornerstoneUnshareQuickLinkResult : CornerstoneResult
{
    public enum CornerstoneUnshareQuickLinkResultValue { UnshareQuickLinkFailed, UnshareQuickLinkSucceeded }
    public CornerstoneUnshareQuickLinkResultValue Value { get; set; }
}

public class CornerstoneModifyQuickLinkPermissionsResult : CornerstoneResult
{
    public enum CornerstoneModifyQuickLinkPermissionsResultValue { ModifyQuickLinkPermissionsFailed, ModifyQuickLinkPermissionsSucceeded }
    public CornerstoneModifyQuickLinkPermissionsResultValue Value { get; set; }
}

public class CornerstoneModifyQuickLinkPathResult : CornerstoneResult
{
    public enum CornerstoneModifyQuickLinkPathResultValue { ModifyQuickLinkPathFailed, ModifyQuickLinkPathSucceeded }
    public CornerstoneModifyQuickLinkPathResultValue Value { get; set; }
}

public class CornerstonePathIsSharedResult : CornerstoneResult
{
    /// <summary>
    /// This enum type has the single member OPERATION_SUCCEEDED, so Value always reads as success;
    /// IsShared carries the answer.
    /// </summary>
    public Cornerstone.Preview.Interfaces.Result.Value Value { get; set; }
    public bool IsShared { get; set; }
}

public class CornerstoneCreateQuickSendResult : CornerstoneResult
{
    // Succeeded comes first: quickSendCreate only ever sets the failure.
    public enum CornerstoneCreateQuickSendResultValue { CreateQuickSendSucceeded, CreateQuickSendFailed }
    /// <summary>
    /// An unset Value here also reads as success (0).
    /// </summary>
    public CornerstoneCreateQuickSendResultValue Value { get; set; }
}

public class CornerstoneDeleteQuickSendResult : CornerstoneResult
{
    public enum CornerstoneDeleteQuickSendResultValue { DeleteQuickSendFailed, DeleteQuickSendSucceeded }
    public CornerstoneDeleteQuickSendResultValue Value { get; set; }
}

public class CornerstoneDirectoryContentResult : CornerstoneResult
{
    /// <summary>
    /// Starts empty, so a listing with no items serializes as [].
    /// </summary>
    public List<CornerstoneServerFileElement> Content = new List<CornerstoneServerFileElement>();
}

public class CornerstoneBooleanResult : CornerstoneResult
{
    public bool BooleanValue { get; set; }
}

public class CornerstonePermissionsResult : CornerstoneResult
{
    public string Permissions { get; set; }
}

public class CornerstonePathExistsResult : CornerstoneResult
{
    /// <summary>
    /// PathDoesNotExist is 0, so an unset Value means not found.
    /// </summary>
    public enum CornerstonePathExistsResultValue { PathDoesNotExist, PathExists }
    public CornerstonePathExistsResultValue Value { get; set; }
    public string Filename { get; set; }
}

public class CornerstoneUploadResult : CornerstoneResult
{
    public enum CornerstoneUploadResultValue { UploadFailed, UploadSucceeded }
    public CornerstoneUploadResultValue Value { get; set; }
    public string Name { get; set; }
}

public class CornerstoneCurrentDirectoryResult : CornerstoneResult
{
    public string Directory { get; set; }
    public string Permissions { get; set; }
}

public class CornerstoneRenameResult : CornerstoneResult
{
    // The only member: the rename reads it once CheckResult has passed.
    public enum CornerstoneRenameResultValue { RenameSucceeded }
    /// <summary>
    /// With one member, Value is always 0 in the JSON; success is shown only by no exception having
    /// been thrown.
    /// </summary>
    public CornerstoneRenameResultValue Value { get; set; }
}

public class CornerstoneCopyResult : CornerstoneResult
{
    public enum CornerstoneCopyResultValue { CopyFailed, CopySucceeded }
    public CornerstoneCopyResultValue Value { get; set; }
}

public class CornerstoneCreateFolderResult : CornerstoneResult
{
    public enum CornerstoneCreateFolderResultValue { CreateFolderFailed, CreateFolderSucceeded }
    public CornerstoneCreateFolderResultValue Value { get; set; }
}

public class CornerstoneDeleteItemResult : CornerstoneResult
{
    public enum CornerstoneDeleteItemResultValue { DeleteItemFailed, DeleteItemSucceeded }
    public CornerstoneDeleteItemResultValue Value { get; set; }
    /// <summary>
    /// Holds a server code alongside the interpreted Value, so a caller can tell why a delete
    /// failed.
    /// </summary>
    public int ServerResultValue { get; set; }
    public string ErrorMessage { get; set; }
}

namespace Cornerstone.Preview.Interfaces
{
    public class Result
    {
        /// <summary>
        /// The single member is 0, so every Value of this type equals OPERATION_SUCCEEDED.
        /// </summary>
        public enum Value { OPERATION_SUCCEEDED }
    }
}
