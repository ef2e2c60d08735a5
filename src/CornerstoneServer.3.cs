/*
 * Wraps the Cornerstone server's quick-link (quick send) operations; each public method forwards
 * to a private counterpart that does the work. Each private method gets the current connection and
 * creates a FileSystem from it. Most then fill a blank DataRecord from QuickLinkCreateDataRow as a
 * filter or payload and call QuickLinkEnum, List, update, delete or send on it. Returned DataTable
 * rows are read through the FXDB_ column constants and turned into result objects or
 * CornerstoneServerFileElement entries. quickSendRecipientRows is shared by enumerate, modify and
 * delete: it resolves a ticket id to its object guid and returns every row of the current user's
 * quick sends for that object. Each private method passes CornerstoneServerException to
 * HandleCornerstoneException and logs other exceptions through the connection before returning the
 * result built so far.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web;
using System.IO;

using SRT.Titan.Interop;


/// <summary>
/// All interaction with the Cornerstone Server
/// </summary>
public static partial class CornerstoneServer
{
    /// <summary>
    /// Creates a Quick Send
    /// </summary>
    /// <param name="toUsers">Users to send the Quick Send To</param>
    /// <param name="ccUsers">Users to CC with the Quick Send</param>
    /// <param name="bccUsers">Users to BCC with the Quick Send</param>
    /// <param name="subject">Subject of the Quick Send</param>
    /// <param name="message">Message for the Quick Send</param>
    /// <param name="permissions">Permissions for the Quick Send</param>
    /// <param name="expireyType">Type of Quick Send Expiration to use</param>
    /// <param name="expireyInfo">Information about the Quick Send expiration (depends upon ExpireyType)</param>
    /// <param name="password">Password to protect the Quick Send</param>
    public static CornerstoneCreateQuickSendResult QuickSendCreate(string toUsers, string ccUsers, string bccUsers, string subject, string message, string permissions, int expireyType, object expireyInfo, string password)
    {
        // Delegates to quickSendCreate; the object created here is replaced by the one it returns.
        CornerstoneCreateQuickSendResult result = new CornerstoneCreateQuickSendResult();
        result = CornerstoneServer.quickSendCreate(toUsers, ccUsers, bccUsers, subject, message, permissions, expireyType, expireyInfo, password);
        return result;
    }

    /// <summary>
    /// Gets a directory (or path) listing of the QuickLinks
    /// </summary>
    /// <param name="path">Path to enumerate</param>
    /// <param name="sortType">Type of sorting to perform</param>
    /// <param name="sortDirection">Sorting direction to perform</param>
    /// <param name="page">The page of results to display</param>
    /// <param name="count">When combined with <pramref name="page"/>the total count to display per page</param>
    public static CornerstoneDirectoryContentResult DirectoryGetListingUserQuickLinks(string path,
        string quickSendId, string quickLinkUNC, CornerstoneServerSortType sortType, CornerstoneServerSortDirection sortDirection,
        int? page = null, int? count = null)
    {
        CornerstoneDirectoryContentResult result = null;
        // page and count pass through unchanged; when null, the private method uses 0 as the page
        // or batch index and int.MaxValue as the row count.
        result = CornerstoneServer.directoryGetListingUserQuickLinks(path, quickSendId, quickLinkUNC, sortType, sortDirection, page, count);
        return result;
    }

    /// <summary>
    /// Gets a count of the number of objects at the root level
    /// </summary>
    /// <param name="path">The path to count, or "/", for the RootQuickLinks count</param>
    public static int DirectoryGetListingUserQuickLinksItemCount(string path)
    {
        int result = 0;
        // A null, empty or "/" path counts the quick links received by the current user; any other
        // path counts the entries of that quick-link folder.
        result = CornerstoneServer.directoryGetListingUserQuickLinksItemCount(path);
        return result;
    }

    /// <summary>
    /// Gets the 'Quick Link' permissions for the given path
    /// </summary>
    /// <param name="quickLinkId">The Quick Link ID to check permissions for</param>
    /// <param name="path">The UNC path to check</param>
    public static string QuickSendGetPermissions(string quickLinkId, string path, string sessionId)
    {
        // Returns an empty string when no quick link with that id is found.
        return CornerstoneServer.quickSendGetPermissions(quickLinkId, path, sessionId);
    }

    /// <summary>
    /// Resolves a Quick Link to determine its permissions
    /// </summary>
    /// <param name="quickLinkId">The Quick Link ID to resolve</param>
    public static CornerstoneResolveQuickLinkResult ResolveQuickSend(string quickLinkId)
    {
        CornerstoneResolveQuickLinkResult result = new CornerstoneResolveQuickLinkResult();
        // The returned fields stay unset when no enumerated row matches quickLinkId.
        result = CornerstoneServer.quickSendResolve(quickLinkId);
        return result;
    }

    /// <summary>
    /// Returns the quick link id, expiration information etc. for the given path
    /// </summary>
    /// <param name="path">Path to enumerate</param>
    public static CornerstoneEnumerateQuickLinkResult QuickSendEnumeratePath(string path)
    {
        CornerstoneEnumerateQuickLinkResult result = new CornerstoneEnumerateQuickLinkResult();
        // path may be "<ticketid>://" or a bare ticket id; one dictionary is returned per
        // recipient row of the matching object.
        result = CornerstoneServer.quickSendEnumeratePath(path);
        return result;
    }

    /// <summary>
    /// Change the permissions for a quick send
    /// </summary>
    /// <param name="path">The path to modify</param>
    /// <param name="username">The username to modify</param>
    /// <param name="permissions">The new permission bit</param>
    /// <param name="quicklink">The quicklink to modify</param>
    public static CornerstoneModifyQuickLinkPermissionsResult QuickSendModifyPermission(string path, string username, string permissions, string quicklink)
    {
        CornerstoneModifyQuickLinkPermissionsResult result = new CornerstoneModifyQuickLinkPermissionsResult();
        // The update is sent only when quicklink is one of the current user's own quick sends.
        result = CornerstoneServer.quickSendModifyPermission(path, username, permissions, quicklink);
        return result;
    }

    /// <summary>
    /// Deletes every recipient row that shares the object of the ticket named by path, via
    /// quickSendDelete.
    /// </summary>
    public static CornerstoneDeleteQuickSendResult QuickSendDelete(string path)
    {
        CornerstoneDeleteQuickSendResult result = new CornerstoneDeleteQuickSendResult();
        result = CornerstoneServer.quickSendDelete(path);
        return result;
    }

    #region quickSend
        #region directory
        /// <summary>
        /// Creates a quick link based on the parameters specified.
        /// </summary>
        /// <param name="toUsers">Users to be a part of the TO list.</param>
        /// <param name="ccUsers">Users to be a part of the CC list.</param>
        /// <param name="bccUsers">Users to be a part of the BCC list.</param>
        /// <param name="subject">The subject of the email being sent.</param>
        /// <param name="message">The message of the email being sent.</param>
        /// <param name="permissions">The permissions to be assigned to the users.</param>
        /// <param name="expireyType">The type of expiration (by date, by uses, etc...)</param>
        /// <param name="expireyInfo">a date time if by date</param>
        private static CornerstoneCreateQuickSendResult quickSendCreate(string toUsers, string ccUsers, string bccUsers, string subject, string message, string permissions, int expireyType, object expireyInfo, string password)
        {
            CornerstoneCreateQuickSendResult result = new CornerstoneCreateQuickSendResult();
            // The connection is fetched before the try so the generic catch can log through it.
            CornerstoneServerConnection serverInfo = CornerstoneServerConnection.GetCurrentConnection();
            try
            {
                FileSystem serverInterop = serverInfo.CreateFileSystem();
                // A blank quick-link DataRecord from the server is the template filled in below
                // and handed to QuickSend_DoSend.
                IServerAPIResult serverResult = serverInterop.QuickLinkCreateDataRow();
                CornerstoneResult.CheckResult(serverResult);

                DataRecord quicksendRow = serverResult.Result as DataRecord;

                string quickLinkPermissionsString = String.Empty;

                // Keywords are matched as substrings of permissions; each one found appends its
                // constant after a comma, so "view,download" gives "," + VIEW + "," + DOWNLOAD
                // before the Trim below.
                if (permissions.Contains("view"))
                {
                    quickLinkPermissionsString = quickLinkPermissionsString + "," + CORNER_QUICKLINK_PERM_VIEW;
                }
                if (permissions.Contains("download"))
                {
                    quickLinkPermissionsString = quickLinkPermissionsString + "," + CORNER_QUICKLINK_PERM_DOWNLOAD;
                }
                if (permissions.Contains("edit"))
                {
                    quickLinkPermissionsString = quickLinkPermissionsString + "," + CORNER_QUICKLINK_PERM_DELETE;
                }

                // Trim strips the leading comma; when no keyword matched the permission string
                // stays empty.
                quickLinkPermissionsString = quickLinkPermissionsString.Trim(',');

                // The sender is always the connection's current user, not a parameter.
                quicksendRow.SetValue(FXDB_CNAME_EMAILFROM, serverInfo.CurrentUserId);
                quicksendRow.SetValue(FXDB_CNAME_EMAILTO, toUsers);
                quicksendRow.SetValue(FXDB_CNAME_EMAILCC, ccUsers);
                quicksendRow.SetValue(FXDB_CNAME_EMAILBCC, bccUsers);
                quicksendRow.SetValue(FXDB_CNAME_EMAILMSG, message);
                quicksendRow.SetValue(FXDB_CNAME_EMAILSUBJ, subject);
                quicksendRow.SetValue("expiretype", Convert.ToString(expireyType));
                // Convert.ToString turns a null expireyInfo into an empty string and formats a
                // DateTime with the current culture.
                quicksendRow.SetValue(FXDB_CNAME_TICKET_EXPIREVALUE, Convert.ToString(expireyInfo));
                quicksendRow.SetValue(FXDB_CNAME_QLPERMS, quickLinkPermissionsString);
                // The subject doubles as the ticket name, which the top-level listing later shows
                // URL-decoded as the display name.
                quicksendRow.SetValue(FXDB_CNAME_TICKETNAME, subject);
                // Ticket type 1 is the value every QuickLinkEnum filter in this file sets, so rows
                // created here match those filters on type.
                quicksendRow.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", 1));

                // The password column is written only when a password is given; null or empty
                // leaves it unset.
                if (!string.IsNullOrEmpty(password))
                    quicksendRow.SetValue("ticketstub", password);

                // The send runs in the connection's dedicated quick-send session rather than
                // SRTSession.
                serverResult = serverInterop.QuickSend_DoSend(serverInfo.SRTQuickSendSession, quicksendRow);

                // Value is marked failed before CheckResult sees the error, so the failure is
                // recorded whatever CheckResult does next.
                if (serverResult.ErrorCode != 0)
                {
                    result.Value = CornerstoneCreateQuickSendResult.CornerstoneCreateQuickSendResultValue.CreateQuickSendFailed;
                }

                CornerstoneResult.CheckResult(serverResult);

                // The quick-send session is freed after a send that passed its check, and the
                // property is cleared so the connection no longer refers to the freed session.
                serverResult = serverInterop.QuickSend_FreeSession(serverInfo.SRTQuickSendSession);

                serverInfo.SRTQuickSendSession = null;
                CornerstoneResult.CheckResult(serverResult);

                // ServerResult holds the free-session result, not the send result.
                result.ServerResult = serverResult;
            }
            catch(CornerstoneServerException cornerstoneEx)
            {
                CornerstoneServerException.HandleCornerstoneException(cornerstoneEx);
            }
            catch(Exception ex)
            {
                serverInfo.LogException(ex);
                // Only non-Cornerstone exceptions set Value here; the Cornerstone path leaves it
                // to HandleCornerstoneException.
                result.Value = CornerstoneCreateQuickSendResult.CornerstoneCreateQuickSendResultValue.CreateQuickSendFailed;
            }
            return result;
        }

        /// <summary>
        /// Works in one of two modes: inside a quick link (non-empty pathQuickLinkUNC and path
        /// other than "/") it lists the folder behind quickSendId; otherwise it lists the quick
        /// links themselves, one element per link, for the batch selected by page.
        /// </summary>
        private static CornerstoneDirectoryContentResult directoryGetListingUserQuickLinks(string path, string quickSendId, string pathQuickLinkUNC, CornerstoneServerSortType sortType, CornerstoneServerSortDirection sortDirection,int? page = null, int? count = null)
        {
            CornerstoneDirectoryContentResult result = new CornerstoneDirectoryContentResult();
            CornerstoneServerConnection serverInfo = CornerstoneServerConnection.GetCurrentConnection();
            try
            {
                FileSystem serverInterop = serverInfo.CreateFileSystem();
                DataRecord pageRow = null; DataTable pagesTable = null;
                IServerAPIResult serverResult = serverInterop.QuickLinkCreateDataRow();
                pageRow = serverResult.Result as DataRecord;

                // intStart is the batch index passed to QuickLinkEnum in the top-level mode; it
                // starts at 0 and is stepped up until it equals page.
                int intStart = 0;

                CornerstoneResult.CheckResult(serverResult);

                // Folder mode needs a quick-link UNC and a path below the root.
                if (pathQuickLinkUNC != null && !string.IsNullOrEmpty(pathQuickLinkUNC) && path != "/")
                {
                    pageRow.SetValue(FXDB_CNAME_TICKETID, quickSendId);
                    pageRow.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", 1));
                    // All rows for this ticket are fetched in one call (start 0, int.MaxValue
                    // rows); page and count apply only to the folder listing below.
                    serverResult = serverInterop.QuickLinkEnum(serverInfo.SRTSession, pageRow, (int)sortType, (int)sortDirection, 0, int.MaxValue);

                    // An empty or non-table result with ErrorCode 0 produces no content and no
                    // error; only a non-zero code is checked.
                    if (serverResult.ErrorCode != 0 || !(serverResult.Result is DataTable) || ((DataTable)serverResult.Result).Count == 0)
                    {
                        if (serverResult.ErrorCode != 0)
                        {
                            CornerstoneResult.CheckResult(serverResult);
                        }
                    }
                    else
                    {
                        pagesTable = (DataTable)serverResult.Result;
                        for (int i = 0; i < pagesTable.Count; i++)
                        {
                            pageRow = pagesTable[i];

                            string sQuickSendId = Convert.ToString(pageRow[FXDB_CNAME_TICKETID]);
                            string objectName = Convert.ToString(pageRow[FXDB_CNAME_OBJECTNAME]);
                            string qlOwner = Convert.ToString(pageRow[FXDB_CNAME_OWNERID]);
                            string qlRecipient = Convert.ToString(pageRow[FXDB_CNAME_RECIPIENTID]);
                            string qlPerm = "";
                            DateTime oCreatedDate = Convert.ToDateTime(pageRow[FXDB_CNAME_TICKETDATE]);
                            // Rows with a ticket id take the quick-link permission column; others
                            // fall back to the general permissions column.
                            if (Convert.ToString(pageRow[FXDB_CNAME_TICKETID]) != "")
                                qlPerm = Convert.ToString(pageRow[FXDB_CNAME_QLPERMS]);
                            else
                                qlPerm = Convert.ToString(pageRow[FX_DATACOL_PERMISSIONS]);

                            // Rows of other tickets are skipped; the first matching row supplies
                            // owner, date and permissions for every listed entry.
                            if (sQuickSendId != quickSendId)
                                continue;

                            string sOwner = "";
                            // A failed full-name lookup leaves the owner name empty instead of
                            // aborting the listing.
                            CornerstoneLookupUserParameterResult ownerResult = userGetParamater(FXDB_USER_CNAME_FULLNAME, qlOwner);
                            if (ownerResult.Value == CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserSucceeded)
                            {
                                sOwner = ownerResult.UserParameterValue;
                            }
                            else
                                sOwner = "";

                            string searchPath = createQuickLinkSearchPath(path);
                            // createQuickLinkSearchPath maps the quick-link path to a server
                            // search path; here page and count apply, with 0 and int.MaxValue when
                            // null.
                            serverResult = serverInterop.List(serverInfo.SRTSession, searchPath, 0, (int)sortType, (int)sortDirection, page.HasValue ? page.Value : 0, count.HasValue ? count.Value : int.MaxValue);

                            if (serverResult.ErrorCode == 0 && serverResult.Result != null)
                            {
                                DataTable topLevelTable = serverResult.Result as DataTable;

                                // Each listed row becomes an element tagged with the quick send's
                                // id, owner name and share date; ModifiedAt is overwritten with
                                // the quick link's creation date.
                                for (int o = 0; o < topLevelTable.Count; o++)
                                {
                                    pageRow = topLevelTable[o];
                                    CornerstoneServerFileElement newElement = new CornerstoneServerFileElement(pageRow, path, pathQuickLinkUNC, quickSendId, qlPerm);

                                    newElement.QuickSendId = quickSendId;
                                    newElement.Owner = sOwner;
                                    newElement.ShareDate = oCreatedDate.ToString();
                                    newElement.ModifiedAt = Convert.ToString(oCreatedDate);
                                    // The link's owner gains List and Read on every entry, plus
                                    // Share when ServerEFSEnabled returns true; other users keep
                                    // what the constructor set from qlPerm.
                                    if (qlOwner == serverInfo.CurrentUserId)
                                    {
                                        newElement.Permissions = CornerstoneServerFileElement.SetPermission(newElement.Permissions, CornerstoneServerFileElementPermissionBit.List);
                                        newElement.Permissions = CornerstoneServerFileElement.SetPermission(newElement.Permissions, CornerstoneServerFileElementPermissionBit.Read);

                                        if (ServerEFSEnabled())
                                        {
                                            newElement.Permissions = CornerstoneServerFileElement.SetPermission(newElement.Permissions, CornerstoneServerFileElementPermissionBit.Share);
                                        }
                                    }

                                    result.Content.Add(newElement);
                                }
                            }
                            // Rows of the same quick send (one per front end) list the same folder once.
                            break;
                        }
                    }
                    // serverResult here is the folder List result when a matching row was found,
                    // otherwise the QuickLinkEnum result.
                    CornerstoneResult.CheckResult(serverResult);
                }
                else
                {
                    // HttpContext.Current must hold a session; outside a web request this line
                    // throws and the generic catch logs it.
                    if ((HttpContext.Current.Session[SESSION_SERVER_QUICKLINK_VIEW] != null))
                        pageRow.SetValue(FXDB_CNAME_RECIPIENTID, serverInfo.CurrentUserId); //Perform the enumeration based on who recieved the link
                    else
                        pageRow.SetValue(FXDB_CNAME_OWNERID, serverInfo.CurrentUserId); //Perform the enumeration based on the owner of the link

                    pageRow.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", 1));


                    // The first batch is requested at start 0 with count rows, or int.MaxValue
                    // when count is null.
                    serverResult = serverInterop.QuickLinkEnum(serverInfo.SRTSession, pageRow, (int)sortType, (int)sortDirection, intStart, count.HasValue ? count.Value : int.MaxValue);

                    // Walks batches until the one whose start index equals page: for page 2
                    // QuickLinkEnum is called with starts 0, 1 and 2 and only the third result is
                    // turned into elements. An empty or failed batch before that ends the loop
                    // with no content.
                    while ((serverResult.ErrorCode == 0 && serverResult.Result is DataTable && ((DataTable)serverResult.Result).Count != 0))
                    {
                        if (intStart == (page.HasValue ? page.Value : 0))
                        {
                            // Holds the object guid of the previous row; only consecutive rows
                            // with the same guid are collapsed into one element.
                            string sLastQuickSendId = "";
                            for (int i = 0; i < ((DataTable)serverResult.Result).Count; i++)
                            {
                                pageRow = ((DataTable)serverResult.Result)[i];
                                // Rows without quick-link permissions are dropped before any other
                                // field is read.
                                if (string.IsNullOrEmpty(Convert.ToString(pageRow[FXDB_CNAME_QLPERMS])))
                                    continue;

                                string qlUUID = Convert.ToString(pageRow[FXDB_CNAME_OBJECTGUID]);
                                string qlUNC = Convert.ToString(pageRow[FXDB_CNAME_QLUNC]);
                                string sQuickSendId = Convert.ToString(pageRow[FXDB_CNAME_TICKETID]);
                                string sName = Convert.ToString(pageRow[FXDB_CNAME_OBJECTNAME]);
                                string qlOwner = Convert.ToString(pageRow[FXDB_CNAME_OWNERID]);
                                string qlRecipient = Convert.ToString(pageRow[FXDB_CNAME_RECIPIENTID]);
                                string qlPerm = "";
                                //Prevent adding in duplicates from multiple FEs
                                if (sLastQuickSendId == qlUUID)
                                    continue;
                                sLastQuickSendId = qlUUID;

                                if (string.IsNullOrEmpty(qlUNC) && (qlOwner == qlRecipient))
                                {
                                    qlUNC = string.Format("{0}://", sQuickSendId.ToLower());
                                }

                                // The ticket name is URL-decoded before use as DisplayName, e.g.
                                // "My%20Files" shows as "My Files".
                                string quickSendName = HttpUtility.UrlDecode(Convert.ToString(pageRow[FXDB_CNAME_TICKETNAME]));

                                // Same permission-source choice as in folder mode.
                                if (Convert.ToString(pageRow[FXDB_CNAME_TICKETID]) != "")
                                    qlPerm = Convert.ToString(pageRow[FXDB_CNAME_QLPERMS]);
                                else
                                    qlPerm = Convert.ToString(pageRow[FX_DATACOL_PERMISSIONS]);

                                // Top-level elements get "/" as parent path and the row's own UNC
                                // and ticket id.
                                CornerstoneServerFileElement newElement = new CornerstoneServerFileElement(pageRow, "/", qlUNC, sQuickSendId, qlPerm);
                                newElement.QuickSendId = sQuickSendId;
                                newElement.DisplayName = quickSendName;
                                if (qlOwner == serverInfo.CurrentUserId)
                                {
                                    newElement.Permissions = CornerstoneServerFileElement.SetPermission(newElement.Permissions, CornerstoneServerFileElementPermissionBit.List);
                                    newElement.Permissions = CornerstoneServerFileElement.SetPermission(newElement.Permissions, CornerstoneServerFileElementPermissionBit.Read);
                                    if (ServerEFSEnabled())
                                    {
                                        newElement.Permissions = CornerstoneServerFileElement.SetPermission(newElement.Permissions, CornerstoneServerFileElementPermissionBit.Share);
                                    }
                                }

                                // Sanitizing runs after the owner bits are added, so it sees the
                                // final permission set.
                                newElement.Permissions = CornerstoneServerFileElement.SanitizePermissions(newElement.Permissions);

                                if (newElement != null)
                                {
                                    // ObjectGUID carries the same guid used for the duplicate
                                    // check above.
                                    newElement.ObjectGUID = qlUUID;
                                    result.Content.Add(newElement);
                                }
                            }
                            // After the requested batch is processed the walk stops; later batches
                            // are never fetched.
                            break;
                        }
                        else
                        {
                            serverResult = serverInterop.QuickLinkEnum(serverInfo.SRTSession, pageRow, (int)sortType, (int)sortDirection, ++intStart, count.HasValue ? count.Value : int.MaxValue);
                            CornerstoneResult.CheckResult(serverResult);
                        }
                    }

                    // In the received view a non-empty pathQuickLinkUNC narrows the result to
                    // elements whose QuickLinkUNC equals it ignoring case; in the owner view that
                    // argument is not used.
                    if ((HttpContext.Current.Session[SESSION_SERVER_QUICKLINK_VIEW] != null) && !string.IsNullOrEmpty(pathQuickLinkUNC))
                    {
                        result.Content.RemoveAll(delegate(CornerstoneServerFileElement element)
                        {
                            return (string.Compare(element.QuickLinkUNC, pathQuickLinkUNC, true) != 0);
                        });
                    }
                    // serverResult is the last batch fetched, which may be the empty batch that
                    // ended the walk.
                    CornerstoneResult.CheckResult(serverResult);
                }
            }
            catch(CornerstoneServerException cornerstoneEx)
            {
                CornerstoneServerException.HandleCornerstoneException(cornerstoneEx);
            }
            catch(Exception ex)
            {
                // Other exceptions are only logged; the caller receives whatever elements were
                // added before the failure.
                serverInfo.LogException(ex);
            }

            return result;
        }

    /// <summary>
    /// Returns 0 when an exception is handled, the same value as an empty result.
    /// </summary>
    private static int directoryGetListingUserQuickLinksItemCount(string path)
    {
        int result = 0;
        CornerstoneServerConnection serverInfo = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            FileSystem serverInterop = serverInfo.CreateFileSystem();
            DataRecord pageRow = null;
            IServerAPIResult serverResult = serverInterop.QuickLinkCreateDataRow();
            pageRow = serverResult.Result as DataRecord;
            CornerstoneResult.CheckResult(serverResult);

            // The root count always filters by recipient, whatever the session view flag, and
            // counts rows as the server reports them, without the duplicate collapsing the listing
            // does.
            if (String.IsNullOrEmpty(path) || path == "/")
            {
                pageRow.SetValue(FXDB_CNAME_RECIPIENTID, serverInfo.CurrentUserId);
                pageRow.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", 1));

                serverResult = serverInterop.QuickLinkEnumCount(serverInfo.SRTSession, pageRow);
                CornerstoneResult.CheckResult(serverResult);
                // Convert.ToInt32 turns the server's count object into an int; a null result gives
                // 0.
                result = Convert.ToInt32(serverResult.Result);
            }
            else
            {
                // Below the root the count comes from ListCount on the same search path the folder
                // listing uses.
                string searchPath = createQuickLinkSearchPath(path);

                serverResult = serverInterop.ListCount(serverInfo.SRTSession, searchPath, 0);
                CornerstoneResult.CheckResult(serverResult);
                result = Convert.ToInt32(serverResult.Result);
            }
        }
        catch (CornerstoneServerException cornerstoneEx)
        {
            CornerstoneServerException.HandleCornerstoneException(cornerstoneEx);
        }
        catch (Exception ex)
        {
            serverInfo.LogException(ex);
        }

        return result;
    }

    /// <summary>
    /// Returns the sanitized permission string of the first row whose ticket id equals quickLinkId
    /// ignoring case, or "" when none matches or an exception is handled.
    /// </summary>
    private static string quickSendGetPermissions(string quickLinkId, string path, string sessionId)
    {
        string result = "";
        CornerstoneServerConnection serverInfo = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            FileSystem serverInterop = serverInfo.CreateFileSystem();
            DataTable dtResult = null;
            IServerAPIResult serverResult = serverInterop.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(serverResult);
            DataRecord resultRow = serverResult.Result as DataRecord;
            resultRow.SetValue(FXDB_CNAME_TICKETID, quickLinkId);
            resultRow.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", 1));

            // Filters by ticket id only, not by owner or recipient, and fetches every row in one
            // unsorted call.
            serverResult = serverInterop.QuickLinkEnum(serverInfo.SRTSession, resultRow, (int)CornerstoneServerSortType.None, (int)CornerstoneServerSortDirection.None, 0, int.MaxValue);

            CornerstoneResult.CheckResult(serverResult);

            if (serverResult.ErrorCode == 0 && (serverResult.Result is DataTable) && ((DataTable)serverResult.Result).Count != 0)
            {
                dtResult = serverResult.Result as DataTable;
                for (int i = 0; i < dtResult.Count; i++)
                {
                    resultRow = dtResult[i];
                    string resultTicketId = Convert.ToString(resultRow[FXDB_CNAME_TICKETID]);
                    string qlRecipient = Convert.ToString(resultRow[FXDB_CNAME_RECIPIENTID]);
                    string qlPerms = Convert.ToString(resultRow[FXDB_CNAME_QLPERMS]);

                    // Lower-casing both sides makes the match case-insensitive; a null quickLinkId
                    // throws here and is logged by the generic catch.
                    if (resultTicketId.ToLower() != quickLinkId.ToLower())
                        continue;

                    if (path.EndsWith("://"))
                    {
                        CornerstoneBooleanResult isDir = IsDirectory(path, sessionId);
                        if (isDir.BooleanValue == true)
                        {
                            qlPerms = CornerstoneServerFileElement.SetPermission(qlPerms, CornerstoneServerFileElementPermissionBit.List);
                        }
                    }
                    result = CornerstoneServerFileElement.SanitizePermissions(qlPerms);
                    // Stops at the first matching row.
                    break;
                }
            }

            CornerstoneResult.CheckResult(serverResult);
        }
        catch (CornerstoneServerException cornerstoneEx)
        {
            CornerstoneServerException.HandleCornerstoneException(cornerstoneEx);
        }
        catch (Exception ex)
        {
            serverInfo.LogException(ex);
        }
        return result;
    }

    /// <summary>
    /// Fills the result from the first row whose ticket id equals quickLinkId exactly; this
    /// comparison is case-sensitive, unlike the one in quickSendGetPermissions.
    /// </summary>
    private static CornerstoneResolveQuickLinkResult quickSendResolve(string quickLinkId)
    {
        CornerstoneResolveQuickLinkResult result = new CornerstoneResolveQuickLinkResult();
        CornerstoneServerConnection serverInfo = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem serverInterop = serverInfo.CreateFileSystem();
            DataTable dtResult = null;
            IServerAPIResult serverResult = serverInterop.QuickLinkCreateDataRow();

            CornerstoneResult.CheckResult(serverResult);

            DataRecord resultRow = serverResult.Result as DataRecord;
            resultRow.SetValue(FXDB_CNAME_TICKETID, quickLinkId);
            resultRow.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", 1));

            serverResult = serverInterop.QuickLinkEnum(serverInfo.SRTSession, resultRow, (int)CornerstoneServerSortType.None, (int)CornerstoneServerSortDirection.None, 0, int.MaxValue);

            CornerstoneResult.CheckResult(serverResult);

            if ((serverResult.ErrorCode == 0) && (serverResult.Result is DataTable) && ((DataTable)serverResult.Result).Count != 0)
            {
                dtResult = serverResult.Result as DataTable;
                for (int i = 0; i < dtResult.Count; i++)
                {
                    resultRow = dtResult[i];
                    string resultObjectName = Convert.ToString(resultRow[FXDB_CNAME_OBJECTNAME]);
                    string resultOwnerId = Convert.ToString(resultRow[FXDB_CNAME_OWNERID]);
                    string resultRecipientId = Convert.ToString(resultRow[FXDB_CNAME_RECIPIENTID]);
                    string resultTicketId = Convert.ToString(resultRow[FXDB_CNAME_TICKETID]);

                    if (resultTicketId != quickLinkId)
                        continue;

                    // Each field calls ToString on the raw column value, so a null value throws,
                    // and the generic catch logs it and marks the resolve failed.
                    result.QuickLinkId = ((Object)resultRow[FXDB_CNAME_TICKETID]).ToString();
                    result.OwnerId = ((Object)resultRow[FXDB_CNAME_OWNERID]).ToString();
                    result.RecipientId = ((Object)resultRow[FXDB_CNAME_RECIPIENTID]).ToString();
                    result.TicketDate = ((Object)resultRow[FXDB_CNAME_TICKETDATE]).ToString();
                    result.ExpireType = ((Object)resultRow["expiretype"]).ToString();
                    result.ExpireUses = ((Object)resultRow[FXDB_CNAME_EXPIREUSES]).ToString();
                    result.TicketStub = ((Object)resultRow["ticketstub"]).ToString();
                    result.AccessCount = ((Object)resultRow[FXDB_CNAME_ACCESSCOUNT]).ToString();
                    result.Description = ((Object)resultRow[FXDB_CNAME_EMAILMSG]).ToString();
                    result.Permissions = ((Object)resultRow[FXDB_CNAME_QLPERMS]).ToString();
                    result.IsDirectory = ((Object)resultRow[FXDB_CNAME_OBJECTISDIR]).ToString();
                    result.UserType = ((Object)resultRow[FXDB_CNAME_USERTYPE]).ToString();
                    result.ObjectId = ((Object)resultRow[FXDB_CNAME_OBJECTGUID]).ToString();
                    result.ObjectHash = ((Object)resultRow[FXDB_CNAME_OBJECTHASH]).ToString();
                    result.ObjectName = ((Object)resultRow[FXDB_CNAME_OBJECTNAME]).ToString();
                    // TranslatedPath is computed from the owner id and object name just read.
                    result.TranslatedPath = getTranslatedUserPath(result.OwnerId, result.ObjectName);

                    result.QuickLinkUNC = ((Object)resultRow[FXDB_CNAME_QLUNC]).ToString();
                    result.Name = ((Object)resultRow[FXDB_CNAME_NAME]).ToString();

                    // IsDirectory is recomputed from the quick-link UNC with no session id,
                    // replacing the column value read above.
                    CornerstoneBooleanResult isDir = IsDirectory(result.QuickLinkUNC, null);
                    result.IsDirectory = isDir.BooleanValue ? "1" : "0";

                    break;
                }
            }

            CornerstoneResult.CheckResult(serverResult);
            // ServerResult is the enumeration result whether or not a row matched.
            result.ServerResult = serverResult;
        }
        catch (CornerstoneServerException cornerstoneEx)
        {
            CornerstoneServerException.HandleCornerstoneException(cornerstoneEx);
        }
        catch (Exception ex)
        {
            serverInfo.LogException(ex);
            result.Value = CornerstoneResolveQuickLinkResult.CornerstoneResolveQuickLinkResultValue.ResolveQuickLinkFailed;
        }
        return result;
    }
    /// <summary>
    /// Has no catch of its own, so any exception goes to the handlers of quickSendEnumeratePath,
    /// quickSendModifyPermission or quickSendDelete.
    /// </summary>
    private static List<DataRecord> quickSendRecipientRows(FileSystem serverInterop, CornerstoneServerConnection serverInfo, string path)
    {
        // The rows of the current user's quick sends that share the object guid of the ticket in
        // path ("<ticketid>://" or the bare id): one row per recipient.
        List<DataRecord> rows = new List<DataRecord>();
        string ticketId = path.Contains(":") ? path.Substring(0, path.IndexOf(":")) : path;

        IServerAPIResult serverResult = serverInterop.QuickLinkCreateDataRow();
        CornerstoneResult.CheckResult(serverResult);
        DataRecord filterRow = serverResult.Result as DataRecord;
        filterRow.SetValue(FXDB_CNAME_OWNERID, serverInfo.CurrentUserId);
        filterRow.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", 1));

        // Only quick sends owned by the current user are fetched, so another user's ticket yields
        // an empty list.
        serverResult = serverInterop.QuickLinkEnum(serverInfo.SRTSession, filterRow, (int)CornerstoneServerSortType.None, (int)CornerstoneServerSortDirection.None, 0, int.MaxValue);
        CornerstoneResult.CheckResult(serverResult);

        DataTable dtResult = serverResult.Result as DataTable;
        string objectGuid = null;
        // No break: when several rows carry the ticket id, the guid of the last one wins; dtResult
        // is null when the result is not a DataTable, which leaves objectGuid null.
        for (int i = 0; dtResult != null && i < dtResult.Count; i++)
        {
            if (Convert.ToString(dtResult[i][FXDB_CNAME_TICKETID]).ToLower() == ticketId.ToLower())
                objectGuid = Convert.ToString(dtResult[i][FXDB_CNAME_OBJECTGUID]);
        }
        // Every owned row with that object guid is collected, one per recipient; if the ticket was
        // not found objectGuid is null and the list stays empty.
        for (int i = 0; objectGuid != null && i < dtResult.Count; i++)
        {
            if (Convert.ToString(dtResult[i][FXDB_CNAME_OBJECTGUID]) == objectGuid)
                rows.Add(dtResult[i]);
        }
        return rows;
    }

    private static CornerstoneEnumerateQuickLinkResult quickSendEnumeratePath(string path)
    {
        CornerstoneEnumerateQuickLinkResult result = new CornerstoneEnumerateQuickLinkResult();
        CornerstoneServerConnection serverInfo = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            FileSystem serverInterop = serverInfo.CreateFileSystem();
            // Each recipient row becomes a dictionary keyed by the column names below, with values
            // converted to strings (null gives "").
            foreach (DataRecord resultRow in quickSendRecipientRows(serverInterop, serverInfo, path))
            {
                Dictionary<string, string> quickSend = new Dictionary<string, string>();
                foreach (string column in new string[] { FXDB_CNAME_TICKETID, FXDB_CNAME_RECIPIENTID, FXDB_CNAME_QLPERMS, FXDB_CNAME_EXPIRETYPE, FXDB_CNAME_TICKET_EXPIREVALUE, FXDB_CNAME_PUBLINK, FXDB_CNAME_TICKETDATE })
                    quickSend[column] = Convert.ToString(resultRow[column]);
                result.QuickLinks.Add(quickSend);
            }
            // Succeeded is set even when no rows matched, so an empty QuickLinks list with a
            // success value means the ticket is not among the user's own quick sends.
            result.Value = CornerstoneEnumerateQuickLinkResult.CornerstoneEnumerateQuickLinkResultValue.EnumerateQuickLinkSucceeded;
        }
        catch (CornerstoneServerException cornerstoneEx)
        {
            CornerstoneServerException.HandleCornerstoneException(cornerstoneEx);
        }
        catch (Exception ex)
        {
            serverInfo.LogException(ex);
            result.Value = CornerstoneEnumerateQuickLinkResult.CornerstoneEnumerateQuickLinkResultValue.EnumerateQuickLinkFailed;
        }
        return result;
    }

    private static CornerstoneModifyQuickLinkPermissionsResult quickSendModifyPermission(string path, string username, string permissions, string quicklink)
    {
        CornerstoneModifyQuickLinkPermissionsResult result = new CornerstoneModifyQuickLinkPermissionsResult();
        CornerstoneServerConnection serverInfo = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            FileSystem serverInterop = serverInfo.CreateFileSystem();
            IServerAPIResult serverResult = serverInterop.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(serverResult);

            DataRecord quicksendRow = serverResult.Result as DataRecord;
            // The update row carries only the ticket id and the permissions as converted by
            // quickLinkPermissionValues.
            quicksendRow.SetValue(FXDB_CNAME_TICKETID, quicklink);
            quicksendRow.SetValue(FXDB_CNAME_QLPERMS, quickLinkPermissionValues(permissions));

            // Only a ticket among the current user's own quick sends is updated.
            if (quickSendRecipientRows(serverInterop, serverInfo, quicklink).Count != 0)
            {
                serverResult = serverInterop.QuickLinkUpdate(serverInfo.SRTSession, quicksendRow);
                // Value is set only on success; with no matching ticket or a failed update it
                // keeps the result type's initial value.
                if (serverResult.ErrorCode == 0)
                    result.Value = CornerstoneModifyQuickLinkPermissionsResult.CornerstoneModifyQuickLinkPermissionsResultValue.ModifyQuickLinkPermissionsSucceeded;
            }
            // With no matching ticket serverResult is still the QuickLinkCreateDataRow result, and
            // that is what gets checked and returned.
            CornerstoneResult.CheckResult(serverResult);
            result.ServerResult = serverResult;
        }
        catch (CornerstoneServerException cornerstoneEx)
        {
            CornerstoneServerException.HandleCornerstoneException(cornerstoneEx);
        }
        catch (Exception ex)
        {
            serverInfo.LogException(ex);
            result.Value = CornerstoneModifyQuickLinkPermissionsResult.CornerstoneModifyQuickLinkPermissionsResultValue.ModifyQuickLinkPermissionsFailed;
        }
        return result;
    }

    private static CornerstoneDeleteQuickSendResult quickSendDelete(string path)
    {
        CornerstoneDeleteQuickSendResult result = new CornerstoneDeleteQuickSendResult();
        CornerstoneServerConnection serverInfo = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            FileSystem serverInterop = serverInfo.CreateFileSystem();
            // Deleting by path removes every recipient's ticket for the same object, not only the
            // one named.
            foreach (DataRecord resultRow in quickSendRecipientRows(serverInterop, serverInfo, path))
            {
                IServerAPIResult serverResult = serverInterop.QuickLinkDelete(serverInfo.SRTSession, Convert.ToString(resultRow[FXDB_CNAME_TICKETID]));
                // Value reflects only the last delete attempt; with no matching rows the loop
                // never runs and Value keeps its initial value.
                if (serverResult.ErrorCode == 0)
                    result.Value = CornerstoneDeleteQuickSendResult.CornerstoneDeleteQuickSendResultValue.DeleteQuickSendSucceeded;
                else
                    result.Value = CornerstoneDeleteQuickSendResult.CornerstoneDeleteQuickSendResultValue.DeleteQuickSendFailed;
                // Each delete is checked right after it runs, before later rows are attempted.
                CornerstoneResult.CheckResult(serverResult);
            }
        }
        catch (CornerstoneServerException cornerstoneEx)
        {
            CornerstoneServerException.HandleCornerstoneException(cornerstoneEx);
        }
        catch (Exception ex)
        {
            serverInfo.LogException(ex);
            result.Value = CornerstoneDeleteQuickSendResult.CornerstoneDeleteQuickSendResultValue.DeleteQuickSendFailed;
        }
        return result;
    }
    #endregion
    #endregion
}
