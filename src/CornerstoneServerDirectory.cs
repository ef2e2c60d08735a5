/*
 * Implements the directory side of the Cornerstone server facade: listing folders, shared quick
 * links and search matches, counting them, tracking the current remote folder in the web session,
 * and renaming, copying, creating and deleting items. Each public method hands off to a private
 * lowercase twin. Where the twin needs the server, it gets the current connection, creates a file
 * system object from it and calls the server API with the connection's session id. Server results
 * go through CornerstoneResult.CheckResult. In the listing and count methods a
 * CornerstoneServerException goes to HandleCornerstoneException and other exceptions are logged,
 * so callers get a partly filled or default result. Rename, copy, create-folder and delete have no
 * catch of their own, so CheckResult failures there reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using System.IO;
using System.Runtime;
using System.Web;
using Newtonsoft.Json;

using SRT.Titan.Interop;

public static partial class CornerstoneServer
{
    /// <summary>
    /// Thin public entry point: the result built here is replaced by the private implementation's
    /// return value, so only that value reaches the caller; the wrappers below follow the same
    /// pattern.
    /// </summary>
    public static CornerstoneDirectoryContentResult DirectoryGetListingSharedUser(string path, string pathTicketId, string pathQuickLinkUNC, CornerstoneServerSortType sortType, CornerstoneServerSortDirection sortDirection, int? page = null, int? count = null)
    {
        CornerstoneDirectoryContentResult result = new CornerstoneDirectoryContentResult();
        result = directoryGetListingSharedUser(path, pathTicketId, pathQuickLinkUNC, sortType, sortDirection, page, count);
        return result;
    }

    public static CornerstoneDirectoryContentResult DirectoryGetListingSearch(string path, string search, CornerstoneServerSortType sortType, CornerstoneServerSortDirection sortDirection, int? page = null, int? count = null)
    {
        CornerstoneDirectoryContentResult result = new CornerstoneDirectoryContentResult();
        result = directoryGetListingSearch(path, search, sortType, sortDirection, page, count);
        return result;
    }

    public static int DirectoryGetListingItemCount(string path)
    {
        return directoryGetListingItemCount(path);
    }

    public static int DirectoryGetListingUserSharedItemCount(string path)
    {
        return directoryGetListingUserSharedItemCount(path);
    }

    public static int DirectoryGetListingSharedUserItemCount(string path)
    {
        return directoryGetListingSharedUserItemCount(path);
    }

    public static int DirectoryGetListingSearchItemCount(string path, string search)
    {
        return directoryGetListingSearchItemCount(path, search);
    }

    public static CornerstoneDirectoryContentResult DirectoryGetListingDirectories(string path)
    {
        CornerstoneDirectoryContentResult result = new CornerstoneDirectoryContentResult();
        result = directoryGetListingDirectories(path);
        return result;
    }

    public static string DirectoryGetListingParentDirectory(string path)
    {
        return directoryGetListingParentDirectory(path);
    }

    /// <summary>
    /// Returns the stored path, or an empty string when listing is not permitted and
    /// overridePermissions is false.
    /// </summary>
    public static string DirectorySetCurrentRemoteDirectory(string path, bool overridePermissions = false)
    {
        return directorySetCurrentRemoteDirectory(path, overridePermissions);
    }

    public static CornerstoneCurrentDirectoryResult DirectoryGetCurrentRemoteDirectory()
    {
        CornerstoneCurrentDirectoryResult result = new CornerstoneCurrentDirectoryResult();
        result = directoryGetCurrentRemoteDirectory();
        return result;
    }

    public static CornerstoneRenameResult DirectoryRenameDirectoryListingItem(string sourcePath, string destinationPath, bool overwrite = false)
    {
        CornerstoneRenameResult result = new CornerstoneRenameResult();
        result = directoryRenameDirectoryListingItem(sourcePath, destinationPath, overwrite);
        return result;
    }

    public static CornerstoneCopyResult DirectoryCopyDirectoryListingItem(string sourcePath, string destinationPath, bool overwrite = false)
    {
        CornerstoneCopyResult result = new CornerstoneCopyResult();
        result = directoryCopyDirectoryListingItem(sourcePath, destinationPath, overwrite);
        return result;
    }

    public static CornerstoneCreateFolderResult DirectoryCreateFolder(string path)
    {
        CornerstoneCreateFolderResult result = new CornerstoneCreateFolderResult();
        result = directoryCreateFolder(path);
        return result;
    }

    public static CornerstoneDeleteItemResult DirectoryDeleteListingItem(string path)
    {
        CornerstoneDeleteItemResult result = new CornerstoneDeleteItemResult();
        result = directoryDeleteListingItem(path);
        return result;
    }

    /// <summary>
    /// A null sessionId makes the lookup use the connection's own session.
    /// </summary>
    public static CornerstoneBooleanResult IsDirectory(string path, string sessionId)
    {
        CornerstoneBooleanResult result = new CornerstoneBooleanResult();
        result = isDirectory(path, sessionId);
        return result;
    }

    public static bool ServerEFSEnabled()
    {
        return serverEFSEnabled();
    }

    public static string ServerGetLastError()
    {
        // Reads the error text held by the current connection's server object;
        // directoryDeleteListingItem calls this right after a failed delete so the message belongs
        // to that call.
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
        return connection.SRTServer.GetLastError();
    }

    /* only to be called when accessing file space from outside of user's file name space (ie: you are not the owner and the file is shared) */
    private static CornerstoneDirectoryContentResult directoryGetListingSharedUser(string path, string pathTicketId, string pathQuickLinkUNC, CornerstoneServerSortType sortType, CornerstoneServerSortDirection sortDirection, int? page = null, int? count = null)
    {
        CornerstoneDirectoryContentResult result = new CornerstoneDirectoryContentResult();

        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fs = connection.CreateFileSystem();

            // Inside a share (a quick-link UNC is given and the path is not the root) the listing
            // shows that shared folder's contents; otherwise it shows the quick links shared with
            // the current user as top-level entries.
            if (pathQuickLinkUNC != null && !string.IsNullOrEmpty(pathQuickLinkUNC) && path != "/")
            {
                DataTable dt_quickLinks = null;

                // The row from QuickLinkCreateDataRow is filled in as the search record for
                // QuickLinkEnum: recipient is the current user, plus the requested ticket id and
                // the quick-link ticket type.
                IServerAPIResult r_dt_quicklinks = ((ISRTFileSystem)fs).QuickLinkCreateDataRow();
                DataRecord qlSearchRecord = r_dt_quicklinks.Result as DataRecord;
                qlSearchRecord.SetValue(FXDB_CNAME_RECIPIENTID, connection.CurrentUserId);
                qlSearchRecord.SetValue(FXDB_CNAME_TICKETID, pathTicketId);
                qlSearchRecord.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", (int)CornerstoneTicketType.QuickLink));

                // The paging arguments here are 0 and Int32.MaxValue, independent of the caller's
                // page and count, which are applied to fs.List below instead.
                r_dt_quicklinks = ((ISRTFileSystem)fs).QuickLinkEnum(connection.SRTSession, qlSearchRecord, (int)sortType, (int)sortDirection, 0, Int32.MaxValue);

                // Rows are only processed after a successful enumeration with at least one row; an
                // empty success adds nothing and raises no error, while a failure goes to
                // CheckResult.
                if (r_dt_quicklinks.ErrorCode == 0 && (dt_quickLinks = r_dt_quicklinks.Result as DataTable) != null && dt_quickLinks.Count > 0)
                {
                    for (int qlCount = 0; qlCount < dt_quickLinks.Count; qlCount++)
                    {
                        DataRecord qlRow = dt_quickLinks[qlCount];

                        string quickLinkTicketId = Convert.ToString(qlRow[FXDB_CNAME_TICKETID]);
                        string quicklinNamekTitle = Convert.ToString(qlRow[FXDB_CNAME_OBJECTNAME]);
                        string quicklinkOwnerUserId = Convert.ToString(qlRow[FXDB_CNAME_OWNERID]);
                        string quicklinkRecipientUserId = Convert.ToString(qlRow[FXDB_CNAME_RECIPIENTID]);
                        string quicklinkPermissions = "";
                        DateTime quicklinkSharedDate = Convert.ToDateTime(qlRow[FXDB_CNAME_TICKETDATE]);

                        // Permissions come from the quick-link permission column when the row has
                        // a ticket id, otherwise from the generic permissions column.
                        if (Convert.ToString(qlRow[FXDB_CNAME_TICKETID]) != "")
                            quicklinkPermissions = Convert.ToString(qlRow[FXDB_CNAME_QLPERMS]);
                        else
                            quicklinkPermissions = Convert.ToString(qlRow[FX_DATACOL_PERMISSIONS]);


                        // Only the quick link for the requested ticket drives the listing, and
                        // the first row that matches lists the folder once.
                        if (quickLinkTicketId != pathTicketId)
                            continue;

                        // createQuickLinkSearchPath is also used by
                        // directoryGetListingSharedUserItemCount, so this listing and that count
                        // look at the same search path.
                        string searchPath = createQuickLinkSearchPath(path);

                        // Here page and count are passed to the server, defaulting to 0 and
                        // Int32.MaxValue when null.
                        IServerAPIResult r_dt = fs.List(connection.SRTSession, searchPath, 0, (int)sortType, (int)sortDirection, page.HasValue ? page.Value : 0, count.HasValue ? count.Value : Int32.MaxValue);

                        if (r_dt.ErrorCode == 0 && r_dt.Result != null)
                        {
                            DataTable dt = r_dt.Result as DataTable;

                            for (int i = 0; i < dt.Count; i++)
                            {
                                DataRecord r = dt[i];

                                // Each element is built with the quick link's UNC, ticket id and
                                // permissions alongside the listed row, so every child is tied to
                                // the same share.
                                CornerstoneServerFileElement cel = new CornerstoneServerFileElement(r, path, pathQuickLinkUNC, pathTicketId, quicklinkPermissions);

                                // The owner's full name is looked up once per listed row even
                                // though the owner id is the same for all rows; a failed lookup
                                // leaves Owner empty.
                                CornerstoneLookupUserParameterResult luResult = userGetParamater(FXDB_USER_CNAME_FULLNAME, quicklinkOwnerUserId);

                                if (luResult.Value == CornerstoneLookupUserParameterResult.CornerstoneLookupUserResultValue.LookupUserSucceeded)
                                {
                                    cel.Owner = luResult.UserParameterValue;
                                }
                                else
                                    cel.Owner = "";

                                // Both ShareDate and ModifiedAt are set from the share's ticket
                                // date, overriding whatever the element held for the item itself.
                                cel.ShareDate = quicklinkSharedDate.ToString();
                                cel.ModifiedAt = Convert.ToString(quicklinkSharedDate);

                                result.Content.Add(cel);
                            }
                        }
                        break;
                    }
                }
                else if (r_dt_quicklinks.ErrorCode != 0)
                {
                    //failed to find any quicklinks
                    CornerstoneResult.CheckResult(r_dt_quicklinks);
                }
            }
            else
            {
                // Root view: one element per quick link whose recipient is the current user.
                DataTable dt_quickLinks = null;

                IServerAPIResult r_dt_quicklinks = ((ISRTFileSystem)fs).QuickLinkCreateDataRow();
                CornerstoneResult.CheckResult(r_dt_quicklinks);

                DataRecord qlSearchRecord = r_dt_quicklinks.Result as DataRecord;

                // listStartRow is the start value passed to QuickLinkEnum; the loop raises it by
                // one per call until it equals the requested page.
                int listStartRow = 0;

                qlSearchRecord.SetValue(FXDB_CNAME_RECIPIENTID, connection.CurrentUserId);
                qlSearchRecord.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", (int)CornerstoneTicketType.QuickLink));

                // Unlike the inner branch, the caller's count is forwarded to QuickLinkEnum here,
                // with listStartRow as the start value.
                r_dt_quicklinks = ((ISRTFileSystem)fs).QuickLinkEnum(connection.SRTSession, qlSearchRecord, (int)sortType, (int)sortDirection, listStartRow, count.HasValue ? count.Value : Int32.MaxValue);


                CornerstoneResult.CheckResult(r_dt_quicklinks);

                // The loop ends when a call fails, returns no table or returns an empty one,
                // leaving Content empty. Example: page 2 causes calls with start 0, 1 and 2, and
                // only the rows from the third call are added.
                while (r_dt_quicklinks.ErrorCode == 0 && (dt_quickLinks = r_dt_quicklinks.Result as DataTable) != null && dt_quickLinks.Count > 0)
                {
                    //only add entries for the requested page
                    if (listStartRow == (page.HasValue ? page.Value : 0))
                    {
                        for (int qlCount = 0; qlCount < dt_quickLinks.Count; qlCount++)
                        {
                            DataRecord qlRow = dt_quickLinks[qlCount];

                            string quicklinNamekTitle = Convert.ToString(qlRow[FXDB_CNAME_OBJECTNAME]);
                            string quicklinkOwnerUserId = Convert.ToString(qlRow[FXDB_CNAME_OWNERID]);
                            string quicklinkRecipientUserId = Convert.ToString(qlRow[FXDB_CNAME_RECIPIENTID]);
                            string quicklinkUNCPath = Convert.ToString(qlRow[FXDB_CNAME_QLUNC]);
                            string quicklinkShareName = Convert.ToString(qlRow[FXDB_CNAME_SHARENAME]);
                            string quickLinkTicketId = Convert.ToString(qlRow[FXDB_CNAME_TICKETID]);
                            string quicklinkIsDir = Convert.ToString(qlRow[FXDB_CNAME_OBJECTISDIR]);
                            string quicklinkPermissions = "";
                            string quicklinkRecent = Convert.ToString(qlRow[FXDB_CNAME_ISRECENT]);
                            DateTime quicklinkSharedDate = Convert.ToDateTime(qlRow[FXDB_CNAME_TICKETDATE]);

                            if (Convert.ToString(qlRow[FXDB_CNAME_TICKETID]) != "")
                                quicklinkPermissions = Convert.ToString(qlRow[FXDB_CNAME_QLPERMS]);
                            else
                                quicklinkPermissions = Convert.ToString(qlRow[FX_DATACOL_PERMISSIONS]);

                            // Each quick link becomes an element under "/" built with the quick
                            // link's own UNC path, ticket id and permissions; the owner's full
                            // name is read straight from the row, with no extra lookup.
                            CornerstoneServerFileElement cel = new CornerstoneServerFileElement(qlRow, "/", quicklinkUNCPath, quickLinkTicketId, quicklinkPermissions);
                            cel.Owner = Convert.ToString(qlRow[FXDB_USER_CNAME_FULLNAME]);
                            cel.ModifiedAt = Convert.ToString(quicklinkSharedDate);
                            // The recent flag is true only for the string "1"; any other value,
                            // including empty, gives false.
                            cel.IsRecent = quicklinkRecent == "1" ? true : false;
                            result.Content.Add(cel);
                        }
                        // Only the matching page is added; the loop stops right after it.
                        break;
                    }
                    else
                    {
                        // The start value is pre-incremented before the call, so it already holds
                        // the new value when the loop compares it with page.
                        r_dt_quicklinks = ((ISRTFileSystem)fs).QuickLinkEnum(connection.SRTSession, qlSearchRecord, (int)sortType, (int)sortDirection, ++listStartRow, count.HasValue ? count.Value : Int32.MaxValue);
                        CornerstoneResult.CheckResult(r_dt_quicklinks, SR_E_FINDFIRST, SR_E_OTHER);
                    }
                }
                // The last enumeration result is checked once more, with the same two extra codes
                // as inside the loop.
                CornerstoneResult.CheckResult(r_dt_quicklinks, SR_E_FINDFIRST, SR_E_OTHER);
            }
        }
        catch (CornerstoneServerException cerv)
        {
            // A server exception goes to the shared handler and any other exception is logged; in
            // both cases the elements added so far are still returned.
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return result;
    }

    private static CornerstoneDirectoryContentResult directoryGetListingSearch(string path, string search, CornerstoneServerSortType sortType, CornerstoneServerSortDirection sortDirection, int? page = null, int? count = null)
    {
        CornerstoneDirectoryContentResult result = new CornerstoneDirectoryContentResult();

        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fs = connection.CreateFileSystem();

            //get current directory's folders.

            List<string> pathFolders = new List<string>();

            //before building the listing, we need to get a flat list of the current directory's (and all subdirectories) paths
            pathFolders = directoryGetRecursiveDirectories(path, pathFolders);

            // Each folder from the recursive walk (the start path first, then subfolders depth
            // first) is searched separately; if the walk failed it returned null, the foreach
            // throws, and the general catch logs it.
            foreach (string folder in pathFolders)
            {
                string curSearch = folder;
                if (!curSearch.EndsWith("/"))
                    curSearch += "/";
                curSearch = string.Format("{0}*{1}*", curSearch, search);

                //do a list of the current folder in the list
                IServerAPIResult r_dt = fs.List(connection.SRTSession, curSearch, 0, (int)sortType, (int)sortDirection, 0, Int32.MaxValue);

                CornerstoneResult.CheckResult(r_dt);

                DataTable dt = r_dt.Result as DataTable;

                if (r_dt.ErrorCode == 0 && dt != null)
                {
                    for (int i = 0; i < dt.Count; i++)
                    {
                        DataRecord r = dt[i];

                        bool isDirectory = (Convert.ToInt32(r[FX_DATACOL_ATTR]) & (int)CornerstoneServerFileAttributes.IsDirectory) == (int)CornerstoneServerFileAttributes.IsDirectory;

                        // Elements are parented to the folder where they were found, so matches
                        // from subfolders keep their real location.
                        CornerstoneServerFileElement cel = new CornerstoneServerFileElement(r, folder);

                        // When the server's shared EFS setting is on, the Share bit is added to
                        // each match; the setting is read again for every row.
                        if (serverEFSEnabled())
                            cel.Permissions = CornerstoneServerFileElement.SetPermission(cel.Permissions, CornerstoneServerFileElementPermissionBit.Share);


                        result.Content.Add(cel);
                    }
                }
                else
                {
                    CornerstoneResult.CheckResult(r_dt);
                }
            }

            // Paging happens in memory after all folders are searched: Skip(page*count), then
            // Take(count). Example: page 2, count 10 skips 20 and returns items 21 to 30. A null
            // page or count makes .Value throw; the general catch logs it, and Content keeps the
            // full unpaged list.
            result.Content = result.Content.Skip(page.Value * count.Value).ToList().Take(count.Value).ToList();
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return result;
    }

    private static int directoryGetListingItemCount(string path)
    {
        int count = 0;

        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fs = connection.CreateFileSystem();

            string curPath = path;
            if (!curPath.EndsWith("/"))
                curPath += "/";
            curPath += "*";
            ServerAPIResult r = fs.ListCount(connection.SRTSession, curPath, (int)CornerstoneServerFSListCountOptions.AllItems) as ServerAPIResult;

            // Several not-found and list-failure codes are handed to CheckResult with the result;
            // if it throws, count stays 0.
            CornerstoneResult.CheckResult(r, SR_E_FINDFIRST, SR_E_BADPATH, SR_E_FILENOTFOUND, SR_E_FX_WEBUI_LIST_FAILED, SR_E_OTHER);

            count = Convert.ToInt32(r.Result);
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }


        return count;
    }

    private static int directoryGetListingUserSharedItemCount(string path)
    {
        int count = 0;

        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            FileSystem fs = connection.CreateFileSystem();

            DataRecord qlSearchRecord = null;

            IServerAPIResult r_dt_quicklinks = ((ISRTFileSystem)fs).QuickLinkCreateDataRow();
            qlSearchRecord = r_dt_quicklinks.Result as DataRecord;

            // Counts quick links whose owner is the current user, the opposite side of
            // directoryGetListingSharedUserItemCount, which filters on the recipient; the path
            // does not enter this query.
            qlSearchRecord.SetValue(FXDB_CNAME_OWNERID, connection.CurrentUserId);
            qlSearchRecord.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", (int)CornerstoneTicketType.QuickLink));

            r_dt_quicklinks = ((ISRTFileSystem)fs).QuickLinkEnumCount(connection.SRTSession, qlSearchRecord);
            CornerstoneResult.CheckResult(r_dt_quicklinks);

            count = Convert.ToInt32(r_dt_quicklinks.Result);
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }


        return count;
    }

    private static int directoryGetListingSharedUserItemCount(string path)
    {
        int count = 0;

        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            FileSystem fs = connection.CreateFileSystem();

            DataRecord qlSearchRecord = null;

            IServerAPIResult r_dt_quicklinks = ((ISRTFileSystem)fs).QuickLinkCreateDataRow();
            qlSearchRecord = r_dt_quicklinks.Result as DataRecord;
            CornerstoneResult.CheckResult(r_dt_quicklinks);

            // Mirrors the two branches of directoryGetListingSharedUser: at the root or with an
            // empty path it counts quick links shared with the user, otherwise it counts what the
            // quick-link search path matches. Unlike the listing, the choice rests on the path
            // alone, not on a quick-link UNC.
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                qlSearchRecord.SetValue(FXDB_CNAME_RECIPIENTID, connection.CurrentUserId);
                qlSearchRecord.SetValue(FXDB_CNAME_TICKETTYPE, string.Format("{0}", (int)CornerstoneTicketType.QuickLink));

                r_dt_quicklinks = ((ISRTFileSystem)fs).QuickLinkEnumCount(connection.SRTSession, qlSearchRecord);
                CornerstoneResult.CheckResult(r_dt_quicklinks);

                count = Convert.ToInt32(r_dt_quicklinks.Result);
            }
            else
            {
                string searchPath = createQuickLinkSearchPath(path);

                r_dt_quicklinks = ((ISRTFileSystem)fs).ListCount(connection.SRTSession, searchPath, (int)CornerstoneServerFSListCountOptions.AllItems);
                CornerstoneResult.CheckResult(r_dt_quicklinks);

                count = Convert.ToInt32(r_dt_quicklinks.Result);
            }
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return count;
    }

    private static int directoryGetListingSearchItemCount(string path, string search)
    {
        int count = 0;

        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            // Counts by running the whole recursive search with page 0 and count Int32.MaxValue:
            // Skip(0 * Int32.MaxValue) is Skip(0), and Take returns every match, so the cost
            // equals a full search.
            CornerstoneDirectoryContentResult directoryListing = directoryGetListingSearch(path, search, CornerstoneServerSortType.SortName, CornerstoneServerSortDirection.SortAscending, 0, Int32.MaxValue);

            List<CornerstoneServerFileElement> list = directoryListing.Content;
            count = list.Count;
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return count;
    }

    //NOTE: Directory listings should not be used when the user is accessing a shared item

    private static CornerstoneDirectoryContentResult directoryGetListingDirectories(string path)
    {
        // Stays null if directoryGetContent throws, and that null is what the public wrapper
        // returns.
        CornerstoneDirectoryContentResult result = null;

        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            ServerAPIResult r_dt;

            // Folders only, sorted by name ascending; the server result is checked after the
            // content has been built.
            result = directoryGetContent(CornerstoneServerListingFilter.Folders, path, CornerstoneServerSortType.SortName, CornerstoneServerSortDirection.SortAscending, out r_dt);

            CornerstoneResult.CheckResult(r_dt);
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return result;
    }

    //evaluates the parent directory from the path string alone, without querying the server
    static private string directoryGetListingParentDirectory(string path)
    {
        // Computed from the string alone. Falls back to "/" for the root, for input ending in
        // "://", and when no slash sits beyond index 0. Examples: "/a/b/" trims to "/a/b" and
        // gives "/a"; "/a" gives "/"; "a" gives "/".
        string result = "/";

        // A null path throws from Trim straight to the caller, since there is no try block.
        path = path.Trim();

        if (path == "/")
            return result;

        if (path.EndsWith("://"))
            return result;

        path = path.TrimEnd('/');
        int last = path.LastIndexOf('/');

        if (last <= 0)
            return result;

        result = path.Substring(0, last);

        if (result.Length > 1 && result.EndsWith("/") && !result.EndsWith("://"))
            result += "/";

        return result;
    }

    static private List<string> directoryGetRecursiveDirectories(string path, List<string> paths)
    {
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // The folder is added before its children, so the list is pre-order: the start path first,
        // then each subfolder followed by its own subfolders.
        paths.Add(path);

        try
        {
            string curPath = path;

            if (!curPath.EndsWith("/"))
                curPath += "/";
            curPath += "*";

            FileSystem fs = connection.CreateFileSystem();
            ServerAPIResult r_dt = null;

            // Only folders are listed, sorted by name, so the recursion visits subfolders
            // alphabetically.
            r_dt = fs.List(connection.SRTSession, curPath, (int)CornerstoneServerFSListFilter.FoldersOnly, (int)CornerstoneServerSortType.SortName, (int)CornerstoneServerSortDirection.SortAscending, 0, int.MaxValue) as ServerAPIResult;

            CornerstoneResult.CheckResult(r_dt);

            DataTable dt = r_dt.Result as DataTable;

            for (int i = 0; i < dt.Count; i++)
            {
                DataRecord r = dt[i];

                string itemName = Convert.ToString(r[FX_DATACOL_NAME]);
                string subPath = "";

                if (!path.EndsWith("/"))
                    subPath = path + "/";
                else
                    subPath = path;

                subPath += itemName;

                // The same list object is passed down and returned. A failure at any depth returns
                // null; that null becomes this frame's return value or makes the next recursive
                // call throw on Add, which this frame catches and turns into null, so the top call
                // returns null.
                paths = directoryGetRecursiveDirectories(subPath, paths);
            }
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
            return null;
        }

        return paths;
    }

    private static string directorySetCurrentRemoteDirectory(string path, bool overridePermissions = false)
    {
        string result = "";

        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            // The path is stored only if its permissions allow listing or overridePermissions is
            // set; otherwise an empty string is returned and the session keeps the previous
            // folder.
            CornerstonePermissionsResult permResult = PermissionGetFilePermission(path);

            if (PermissionCanListFiles(permResult.Permissions) || overridePermissions)
            {
                result = path;
                // Saved in the web session under "CurRemoteDir", which
                // directoryGetCurrentRemoteDirectory reads first.
                HttpContext.Current.Session["CurRemoteDir"] = path;
            }

        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return result;
    }

    private static CornerstoneCurrentDirectoryResult directoryGetCurrentRemoteDirectory()
    {
        CornerstoneCurrentDirectoryResult result = new CornerstoneCurrentDirectoryResult();

        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            if (String.IsNullOrEmpty(result.Directory))
            {
                // The session value wins; the server's working directory is queried only when none
                // is stored.
                result.Directory = (string)HttpContext.Current.Session["CurRemoteDir"];

                if (String.IsNullOrEmpty(result.Directory))
                {
                    FileSystem fs = connection.CreateFileSystem();

                    string sessionID = connection.SRTSession;
                    string directory = "";
                    int err = fs.GetCWD(sessionID, out directory);

                    CornerstoneResult.CheckResult(err);

                    // An empty working directory from the server falls back to "/".
                    if (string.IsNullOrEmpty(directory))
                        directory = "/";

                    result.Directory = directory;
                    // The fallback is saved as both the user's home folder and the current folder,
                    // so later calls skip the server query.
                    HttpContext.Current.Session["UsersHomeDir"] = result.Directory;
                    HttpContext.Current.Session["CurRemoteDir"] = result.Directory;
                }

                // Permissions are read for the resolved folder on every call, after the session
                // has been written, so a failure here still leaves the folder stored.
                CornerstoneServerFileElement el = getCornerstoneFileElement(result.Directory, null);
                result.Permissions = el.Permissions;
            }
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return result;
    }

    private static CornerstoneRenameResult directoryRenameDirectoryListingItem(string sourcePath, string destinationPath, bool overwrite = false)
    {
        CornerstoneRenameResult result = new CornerstoneRenameResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // Both paths go through sanitizePath before the type check and the server call.
        sourcePath = sanitizePath(sourcePath);
        destinationPath = sanitizePath(destinationPath);

        // The server's object properties decide between folder and file rename.
        CornerstoneBooleanResult r0 = isDirectory(sourcePath);

        if (r0.BooleanValue)
        {
            ServerAPIResult serverResult = null;
            CornerstoneBooleanResult r1 = renameFolder(sourcePath, destinationPath, overwrite, out serverResult);
            result.ServerResult = serverResult;
            // Nothing in this method catches, so a CheckResult failure throws to the caller and
            // the quick-link update below is skipped.
            CornerstoneResult.CheckResult(serverResult);
            result.ServerResult = serverResult;
        }
        else
        {
            ServerAPIResult serverResult = null;
            CornerstoneBooleanResult r1 = renameFile(sourcePath, destinationPath, overwrite, out serverResult);
            result.ServerResult = serverResult;
            CornerstoneResult.CheckResult(serverResult);

            result.ServerResult = serverResult;
        }

        // Quick links that refer to the old path are updated only after a successful rename, and
        // the modify call's server result then replaces the rename's in ServerResult.
        if (result.Value == CornerstoneRenameResult.CornerstoneRenameResultValue.RenameSucceeded)
        {
            CornerstonePathIsSharedResult eval_result = quickLinkIsPathShared(sourcePath);
            if (eval_result.Value == Cornerstone.Preview.Interfaces.Result.Value.OPERATION_SUCCEEDED && eval_result.IsShared)
            {
                //if the path being renamed is shared, we need to modify the path to reflect the rename
                CornerstoneModifyQuickLinkPathResult modify_result = quickLinkModifyPath(sourcePath, destinationPath);
                result.ServerResult = modify_result.ServerResult;
                CornerstoneResult.CheckResult(modify_result.ServerResult);
            }
        }

        return result;

    }

    private static CornerstoneCopyResult directoryCopyDirectoryListingItem(string sourcePath, string destinationPath, bool overwrite = false)
    {
        CornerstoneCopyResult result = new CornerstoneCopyResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        sourcePath = sanitizePath(sourcePath);
        destinationPath = sanitizePath(destinationPath);

        CornerstoneBooleanResult r0 = isDirectory(sourcePath);

        if (r0.BooleanValue)
        {
            ServerAPIResult serverResult = null;
            // copyFolder and copyFile both call fs.CopyFile with the same arguments; the branch
            // only picks which helper runs.
            CornerstoneBooleanResult r1 = copyFolder(sourcePath, destinationPath, overwrite, out serverResult);
            result.ServerResult = serverResult;
            // Value is set from the server error code before CheckResult, which can throw to the
            // caller. If the helper caught an exception before the server call, serverResult is
            // null and reading ErrorCode throws.
            if (serverResult.ErrorCode == 0)
                result.Value = CornerstoneCopyResult.CornerstoneCopyResultValue.CopySucceeded;
            else
                result.Value = CornerstoneCopyResult.CornerstoneCopyResultValue.CopyFailed;
            CornerstoneResult.CheckResult(serverResult);
            result.ServerResult = serverResult;
        }
        else
        {
            ServerAPIResult serverResult = null;
            CornerstoneBooleanResult r1 = copyFile(sourcePath, destinationPath, overwrite, out serverResult);
            result.ServerResult = serverResult;

            if (serverResult.ErrorCode == 0)
                result.Value = CornerstoneCopyResult.CornerstoneCopyResultValue.CopySucceeded;
            else
                result.Value = CornerstoneCopyResult.CornerstoneCopyResultValue.CopyFailed;

            CornerstoneResult.CheckResult(serverResult);

            result.ServerResult = serverResult;
        }

        return result;
    }

    private static CornerstoneCreateFolderResult directoryCreateFolder(string path)
    {
        CornerstoneCreateFolderResult result = new CornerstoneCreateFolderResult();

        ServerAPIResult serverResult;
        CornerstoneBooleanResult r0 = createFolder(path, out serverResult);

        result.ServerResult = serverResult;
        // Value comes from the server error code before CheckResult runs; nothing here catches, so
        // a thrown check reaches the caller.
        if (serverResult.ErrorCode == 0)
            result.Value = CornerstoneCreateFolderResult.CornerstoneCreateFolderResultValue.CreateFolderSucceeded;
        else
            result.Value = CornerstoneCreateFolderResult.CornerstoneCreateFolderResultValue.CreateFolderFailed;
        CornerstoneResult.CheckResult(serverResult, 5123 /* folder already exists flex db error*/);

        result.ServerResult = serverResult;

        return result;
    }

    private static CornerstoneDeleteItemResult directoryDeleteListingItem(string path)
    {
        CornerstoneDeleteItemResult result = new CornerstoneDeleteItemResult();
        int serverResultValue = 0;

        // The item type decides between deleteFolder and deleteFile; both report an integer server
        // code that CheckResult examines before the boolean outcome is read.
        CornerstoneBooleanResult r0 = isDirectory(path);

        if (r0.BooleanValue)
        {
            CornerstoneBooleanResult deleteResult = deleteFolder(path, out serverResultValue);
            result.ServerResultValue = serverResultValue;
            CornerstoneResult.CheckResult(serverResultValue);
            if (deleteResult.BooleanValue)
                result.Value = CornerstoneDeleteItemResult.CornerstoneDeleteItemResultValue.DeleteItemSucceeded;
            else
            {
                result.Value = CornerstoneDeleteItemResult.CornerstoneDeleteItemResultValue.DeleteItemFailed;
                // On failure the server's last error text is attached as the message.
                result.ErrorMessage = ServerGetLastError();
            }
        }
        else
        {
            CornerstoneBooleanResult deleteResult = deleteFile(path, out serverResultValue);
            result.ServerResultValue = serverResultValue;
            CornerstoneResult.CheckResult(serverResultValue);

            if (deleteResult.BooleanValue)
                result.Value = CornerstoneDeleteItemResult.CornerstoneDeleteItemResultValue.DeleteItemSucceeded;
            else
            {
                result.Value = CornerstoneDeleteItemResult.CornerstoneDeleteItemResultValue.DeleteItemFailed;
                result.ErrorMessage = ServerGetLastError();
            }
        }

        return result;
    }

    private static CornerstoneBooleanResult renameFolder(string sourcePath, string destinationPath, bool overwrite, out ServerAPIResult result)
    {
        // The returned CornerstoneBooleanResult is never filled in here; the outcome travels
        // through the out parameter, which stays null if an exception occurs before the server
        // call.
        CornerstoneBooleanResult r = new CornerstoneBooleanResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        result = null;

        try
        {
            FileSystem fs = connection.CreateFileSystem();
            result = fs.RenameFolder(connection.SRTSession, sourcePath, destinationPath, overwrite == true ? 1 : 0);
            CornerstoneResult.CheckResult(result);
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return r;
    }

    private static CornerstoneBooleanResult renameFile(string sourcePath, string destinationPath, bool overwrite, out ServerAPIResult result)
    {
        // Same shape as renameFolder but calls RenameFile; overwrite is sent as 1 or 0.
        CornerstoneBooleanResult r = new CornerstoneBooleanResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        result = null;

        try
        {
            FileSystem fs = connection.CreateFileSystem();
            result = fs.RenameFile(connection.SRTSession, sourcePath, destinationPath, overwrite == true ? 1 : 0);
            CornerstoneResult.CheckResult(result);
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return r;
    }

    static private CornerstoneBooleanResult copyFolder(string sourcePath, string destinationPath, bool overwrite, out ServerAPIResult result)
    {
        // Uses fs.CopyFile exactly as copyFile does, with overwrite sent as 1 or 0, and the same
        // unfilled return value.
        CornerstoneBooleanResult r = new CornerstoneBooleanResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        result = null;

        try
        {
            FileSystem fs = connection.CreateFileSystem();
            result = fs.CopyFile(connection.SRTSession, sourcePath, destinationPath, overwrite == true ? 1 : 0);
            CornerstoneResult.CheckResult(result);
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return r;
    }

    private static CornerstoneBooleanResult copyFile(string sourcePath, string destinationPath, bool overwrite, out ServerAPIResult result)
    {
        CornerstoneBooleanResult r = new CornerstoneBooleanResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        result = null;

        try
        {
            FileSystem fs = connection.CreateFileSystem();

            result = fs.CopyFile(connection.SRTSession, sourcePath, destinationPath, overwrite == true ? 1 : 0);
            CornerstoneResult.CheckResult(result);
        }
        catch (CornerstoneServerException cerv)
        {
            CornerstoneServerException.HandleCornerstoneException(cerv);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }

        return r;
    }

    private static CornerstoneDirectoryContentResult directoryGetContent(CornerstoneServerListingFilter filter, string path, CornerstoneServerSortType sortType, CornerstoneServerSortDirection sortDirection, out ServerAPIResult result)
    {
        CornerstoneDirectoryContentResult content = new CornerstoneDirectoryContentResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        string curPath = path;
        if (!curPath.EndsWith("/"))
            curPath += "/";
        curPath += "*";

        // Only the Folders filter maps to FoldersOnly; any other filter value sends 0.
        int listFilter = filter == CornerstoneServerListingFilter.Folders ? (int)CornerstoneServerFSListFilter.FoldersOnly : 0;

        FileSystem fs = connection.CreateFileSystem();
        result = fs.List(connection.SRTSession, curPath, listFilter, (int)sortType, (int)sortDirection, 0, Int32.MaxValue) as ServerAPIResult;
        content.ServerResult = result;

        DataTable dt = result.Result as DataTable;
        if (result.ErrorCode == 0 && dt != null)
        {
            // Elements are parented to the original path, not to the wildcard pattern.
            for (int i = 0; i < dt.Count; i++)
                content.Content.Add(new CornerstoneServerFileElement(dt[i], path));
        }

        return content;
    }

    private static CornerstoneBooleanResult isDirectory(string path, string sessionId = null)
    {
        CornerstoneBooleanResult result = new CornerstoneBooleanResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fs = connection.CreateFileSystem();
            // A caller-supplied session id replaces the connection's own session for this lookup.
            IServerAPIResult r = fs.GetObjectProperties(sessionId == null ? connection.SRTSession : sessionId, path);
            result.ServerResult = r;

            DataRecord record = r.Result as DataRecord;
            // The attribute column is masked with the IsDirectory flag; BooleanValue is set only
            // on a successful lookup and otherwise keeps its initial value.
            if (r.ErrorCode == 0 && record != null)
                result.BooleanValue = (Convert.ToInt32(record[FX_DATACOL_ATTR]) & (int)CornerstoneServerFileAttributes.IsDirectory) == (int)CornerstoneServerFileAttributes.IsDirectory;
        }
        catch (Exception ex)
        {
            // The exception is stored on the result as well as logged, so callers can inspect it.
            result.Exception = ex;
            connection.LogException(ex);
        }

        return result;
    }

    private static bool serverEFSEnabled()
    {
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
        // EFS sharing counts as enabled only when the server parameter equals the string "1".
        return ((Params)connection.SRTServer.Params)[FX_REGVAL_SHARED_EFS_ENABLE] == "1";
    }
}
