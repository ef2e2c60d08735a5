/*
 * Manages quick-link tickets, each of which shares a path with users, through the FileSystem from
 * the current CornerstoneServerConnection. Each public method hands straight to a private
 * lower-case implementation. Most implementations follow one pattern: get a blank quick-link
 * DataRecord from QuickLinkCreateDataRow, set the fields to match on, run QuickLinkEnum for a
 * DataTable, filter its rows further in code, then call QuickLinkShare, QuickLinkUpdate or
 * QuickLinkDelete. Stored object names are the owner's home folder plus the path
 * (getTranslatedObjectPath), and getTranslatedUserPath strips that folder again. In most methods a
 * CornerstoneServerException goes to HandleCornerstoneException, while any other exception is
 * logged on the connection and the result is marked failed.
 */
using System;
using System.Data.Odbc;
using System.Linq;
using SRT.Titan.Interop;

public static partial class CornerstoneServer
{
	// public
    /// <summary>
    /// Deletes quicklink for currently logged in user if provided id matches a shared user
    /// </summary>
    public static CornerstoneDeleteQuickLinkResult QuickLinkDeleteSharedUser(string quickLinkId)
    {
        // The object built here is replaced by the private method's result. The wrappers below
        // follow the same shape and add no checks of their own.
        CornerstoneDeleteQuickLinkResult result = new CornerstoneDeleteQuickLinkResult();
        result = quickLinkDeleteSharedUser(quickLinkId);
        return result;
    }

	public static CornerstoneResolveQuickLinkUrlResult QuickLinkResolveUrl(string quickLinkId)
	{
		CornerstoneResolveQuickLinkUrlResult result = new CornerstoneResolveQuickLinkUrlResult();
		result = quickLinkResolveUrl(quickLinkId);
		return result;
	}

	/// <summary>
	/// This overload resolves the id through QuickLinkResolve against CORNER_USER_DEFAULT_DOMAIN
	/// rather than the session, and sets Value on both outcomes. The one-argument overload searches
	/// the session's links instead.
	/// </summary>
	public static CornerstoneResolveQuickLinkResult ResolveQuickLink(string quickLinkId, string userId, string recipientId)
	{
		CornerstoneResolveQuickLinkResult result = new CornerstoneResolveQuickLinkResult();
		result = quickLinkResolve(quickLinkId, userId, recipientId);
		return result;
	}

	/// <summary>
	/// This overload finds the link by enumerating tickets with that id in the current session, and
	/// it never sets Value to succeeded.
	/// </summary>
	public static CornerstoneResolveQuickLinkResult ResolveQuickLink(string quickLinkId)
	{
		CornerstoneResolveQuickLinkResult result = new CornerstoneResolveQuickLinkResult();
		result = quickLinkResolve(quickLinkId);
		return result;
	}

	public static CornerstoneCreateQuickLinkResult QuickLinkCreateDirect(string path)
	{
		CornerstoneCreateQuickLinkResult result = new CornerstoneCreateQuickLinkResult();
		result = quickLinkCreateDirect(path);
		return result;
	}

	/// <summary>
	/// Lists the links the current user owns whose stored object name equals the user's home folder
	/// plus path.
	/// </summary>
	public static CornerstoneEnumerateQuickLinkResult QuickLinkEnumeratePath(string path)
	{
		CornerstoneEnumerateQuickLinkResult result = new CornerstoneEnumerateQuickLinkResult();
		result = quickLinkEnumeratePath(path);
		return result;
	}

	public static CornerstoneUnshareQuickLinkResult QuickLinkUnshare(string quicklink)
	{
		CornerstoneUnshareQuickLinkResult result = new CornerstoneUnshareQuickLinkResult();
		result = quickLinkUnshare(quicklink);
		return result;
	}

	/// <summary>
	/// Deletes every link the current user owns on that object GUID. The single-link variant above
	/// matches on the ticket id instead.
	/// </summary>
	public static CornerstoneUnshareQuickLinkResult QuickLinkUnshareAll(string objectGUID)
	{
		CornerstoneUnshareQuickLinkResult result = new CornerstoneUnshareQuickLinkResult();
		result = quickLinkUnshareAll(objectGUID);
		return result;
	}

	public static CornerstoneModifyQuickLinkPermissionsResult QuickLinkModifyPermission(string path, string username, string permissions, string quicklink)
	{
		CornerstoneModifyQuickLinkPermissionsResult result = new CornerstoneModifyQuickLinkPermissionsResult();
		result = quickLinkModifyPermission(path, username, permissions, quicklink);
		return result;
	}

	public static CornerstoneModifyQuickLinkPathResult QuickLinkModifyPath(string path, string newPath)
	{
		CornerstoneModifyQuickLinkPathResult result = new CornerstoneModifyQuickLinkPathResult();
		result = quickLinkModifyPath(path, newPath);
		return result;
	}

	public static CornerstoneEnumerateQuickLinkResult QuickLinkEnumerateRecentlyShared()
	{
		CornerstoneEnumerateQuickLinkResult result = new CornerstoneEnumerateQuickLinkResult();
		result = quickLinkEnumerateRecentlyShared();
		return result;
	}

	/// <summary>
	/// Returns "" when no link with that id is found or an exception is caught.
	/// </summary>
	public static string QuickLinkGetPermissions(string quickLinkId, string path, string sessionId)
	{
		return quickLinkGetPermissions(quickLinkId, path, sessionId);
	}

	public static void QuickLinkClearRecentlyShared()
	{
		quickLinkClearRecentlyShared();
	}

	public static void QuickLinkClearRecentFlag(string quicklink)
	{
		quickLinkClearRecentFlag(quicklink);
	}

	public static bool QuickLinkEFSAuthenticationRequired()
	{
		return quickLinkEFSAuthenticationRequired();
	}

    // private
    private static CornerstoneCreateQuickLinkResult quickLinkCreateDirect(string path)
    {
        // Returns the current user's existing self-link on the path if there is one, and otherwise
        // shares the path with the current user to create one. Either way the public link and
        // ticket id come back in the result.
        CornerstoneCreateQuickLinkResult result = new CornerstoneCreateQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();
            DataTable table = null;
            // The stored object name, such as "H/docs/a.txt" for home folder "H/" and path
            // "docs/a.txt". The search below matches against this form.
            string obj = getTranslatedObjectPath(connection.CurrentUserId, path);


            IServerAPIResult createResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(createResult);


            DataRecord quickLink = createResult.Result as DataRecord;
            // The query row carries owner and recipient both set to the current user, the object
            // name and the quick-link ticket type, so QuickLinkEnum returns only rows that match
            // these fields.
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_AUTHREQUIRED, "0");
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_OWNERID, connection.CurrentUserId);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_RECIPIENTID, connection.CurrentUserId);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_OBJECTNAME, obj);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETTYPE, String.Format("{0}", (int)CornerstoneServer.CornerstoneTicketType.QuickLink));


            createResult = system.QuickLinkEnum(connection.SRTSession, quickLink, 0, 0, 0, Int32.MaxValue);
            CornerstoneResult.CheckResult(createResult);

            if (createResult.ErrorCode == 0 &&
                ((table = createResult.Result as DataTable) != null) &&
                table.Count != 0)
            {
                for (int i = 0; i < table.Count; i++)
                {
                    quickLink = table[i];
                    string name = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_OBJECTNAME]);
                    string ownerId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_OWNERID]);
                    string recipientId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_RECIPIENTID]);
                    string publicId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_PUBLINK]);
                    string quickLinkId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_TICKETID]);
                    // Only a row whose owner is also its recipient counts as the self-link. Rows
                    // for links shared with other users are skipped even when they are on the same
                    // object.
                    if (ownerId != recipientId)
                        continue;
                    // The object name is compared case-insensitively, so "H/Docs/A.txt" reuses a
                    // link stored as "h/docs/a.txt".
                    if (obj.ToLower() != name.ToLower())
                        continue;

                    // return existing
                    result.Value = CornerstoneCreateQuickLinkResult.CornerstoneCreateQuickLinkResultValue.CreateQuickLinkSucceeded;
                    result.PublicLink = publicId;
                    result.QuickLinkId = quickLinkId;
                    return result;
                }
            }

            // execute
            else if (createResult.ErrorCode != 0)
            {
                CornerstoneResult.CheckResult(createResult);
            }

            // execute
            createResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(createResult);

            quickLink = createResult.Result as DataRecord;
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_AUTHREQUIRED, "0");
            // Shares the untranslated path with the current username. PublicLink and QuickLinkId
            // are then read back from this same record rather than from createResult.
            createResult = system.QuickLinkShare(connection.SRTSession, path, connection.CurrentUsername, quickLink);
            CornerstoneResult.CheckResult(createResult);

            // return
            if (createResult.ErrorCode == 0)
            {
                result.Value = CornerstoneCreateQuickLinkResult.CornerstoneCreateQuickLinkResultValue.CreateQuickLinkSucceeded;
                result.PublicLink = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_PUBLINK]);
                result.QuickLinkId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_TICKETID]);
            }

            // fail out
            else
            {
                // Reached only when the share's ErrorCode is non-zero. PublicLink and QuickLinkId
                // stay unset.
                result.Value = CornerstoneCreateQuickLinkResult.CornerstoneCreateQuickLinkResultValue.CreateQuickLinkFailed;
            }
            CornerstoneResult.CheckResult(createResult);
        }
        catch (CornerstoneServerException e)
        {
            // The result is returned with whatever Value it held when the exception was thrown.
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneCreateQuickLinkResult.CornerstoneCreateQuickLinkResultValue.CreateQuickLinkFailed;
        }

        // done
        return result;
    }

    private static CornerstoneCreateQuickLinkResult quickLinkCreate(string path, string permissions, string users, string from, bool emailMe, bool emailRecipient, bool returnReceipt, string message, string expireyType, string expireyInfo)
    {
        // Shares path with the listed users under the given permissions, e-mail flags, message and
        // expiry. Value is only ever set to failed here. On a share, the share's IServerAPIResult
        // is stored in ServerResult.
        CornerstoneCreateQuickLinkResult result = new CornerstoneCreateQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();


        // validate
        try
        {
            // quicklink
            FileSystem system = connection.CreateFileSystem();

            // permissions
            string p = "";
            // These are substring tests, so the order of the words does not matter and any text
            // containing "view" counts. For example, "view,edit" becomes
            // CORNER_QUICKLINK_PERM_VIEW,CORNER_QUICKLINK_PERM_DELETE. "edit" maps to the delete
            // value. A null permissions string throws here and is logged in the generic catch.
            if (permissions.Contains("view"))
                p += ("," + CORNER_QUICKLINK_PERM_VIEW);
            if (permissions.Contains("download"))
                p += ("," + CORNER_QUICKLINK_PERM_DOWNLOAD);
            if (permissions.Contains("edit"))
                p += ("," + CORNER_QUICKLINK_PERM_DELETE);
            // Removes the leading comma that each append leaves. No recognised word gives "".
            p = p.Trim(new char[] { ',' });

            IServerAPIResult createResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(createResult);

            DataRecord quickLink = createResult.Result as DataRecord;
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_QLPERMS, p);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILME, emailMe ? "1" : "0");
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILRECIPIENT, emailRecipient ? "1" : "0");
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILFROM, from);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILRECEIPT, returnReceipt ? "1" : "0");
            // This column is set by its literal name; quickLinkResolve reads it back by the same
            // literal.
            quickLink.SetValue("expiretype", expireyType);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKET_EXPIREVALUE, expireyInfo);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETTYPE, String.Format("{0}", (int)CornerstoneServer.CornerstoneTicketType.QuickLink));

            // share
            if (users != null)
            {
                // find recipients
                string[] entries = users.Split(new char[]{'|'});
                // The entries were already split from the original string, so users can be rebuilt
                // here as the comma list of recipients.
                users = "";
                foreach (string entry in entries)
                {
                    long id = 0;
                    // A wholly numeric entry is looked up by userFindUserParameter for its
                    // "Username". An entry whose lookup returns null or empty is dropped.
                    if (Int64.TryParse(entry, out id))
                    {
                        string ntAccount = userFindUserParameter(entry, "Username");
                        if (!String.IsNullOrEmpty(ntAccount))
                            users += ("," + ntAccount);
                    }
                    else if (!entry.Contains("@"))
                    {
                        // A non-numeric entry without "@" is treated as an account and resolved
                        // the same way.
                        string ntAccount = userFindUserParameter(entry, "Username");
                        if (!String.IsNullOrEmpty(ntAccount))
                            users += ("," + ntAccount);
                    }
                    else
                    {
                        // An entry containing "@" is passed to the share unchanged, without any
                        // lookup.
                        users += ("," + entry);
                    }
                }
                // For example, "42|jdoe|x@y" becomes "<name of 42>,<name of jdoe>,x@y" when both
                // lookups succeed. If every entry is dropped, users becomes "".
                users = users.Trim(new char[] {','});

                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILMSG, message);
                // The message is stored only when there are recipients. With users null no share
                // call is made at all.
                createResult = system.QuickLinkShare(connection.SRTSession, path, users, quickLink);
                if (createResult.ErrorCode != 0)
                {
                    result.Value = CornerstoneCreateQuickLinkResult.CornerstoneCreateQuickLinkResultValue.CreateQuickLinkFailed;
                }
                CornerstoneResult.CheckResult(createResult);
                result.ServerResult = createResult;

            }
            // success
            CornerstoneResult.CheckResult(createResult);
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            // Any non-Cornerstone exception, including one from the permission tests or a lookup,
            // ends here and marks the result failed.
            result.Value = CornerstoneCreateQuickLinkResult.CornerstoneCreateQuickLinkResultValue.CreateQuickLinkFailed;
        }

        // done
        return result;
    }

    private static string quickLinkPermissionValues(string permissions)
    {
        // The words "view", "download" and "edit" as the comma list of CORNER_QUICKLINK_PERM_*
        // values, built as quickLinkCreate builds it.
        string p = "";
        // A null permissions string throws NullReferenceException from Contains.
        // quickLinkModifyPermission calls this inside its try, so there it is logged and the
        // result marked failed.
        if (permissions.Contains("view"))
            p += ("," + CORNER_QUICKLINK_PERM_VIEW);
        if (permissions.Contains("download"))
            p += ("," + CORNER_QUICKLINK_PERM_DOWNLOAD);
        if (permissions.Contains("edit"))
            p += ("," + CORNER_QUICKLINK_PERM_DELETE);
        return p.Trim(new char[] { ',' });
    }

    private static CornerstoneDeleteQuickLinkResult quickLinkDelete(string path)
    {
        // Deletes every link the current user owns whose stored object name equals the home folder
        // plus path. It uses the same helper as the unshare methods.
        CornerstoneDeleteQuickLinkResult result = new CornerstoneDeleteQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem system = connection.CreateFileSystem();

            // execute
            IServerAPIResult deleteResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(deleteResult);
            // The blank row becomes the filter. quickLinkDeleteOwned adds the object name, owner
            // and ticket type before enumerating.
            quickLinkDeleteOwned(system, deleteResult.Result as DataRecord, CornerstoneServer.FXDB_CNAME_OBJECTNAME, getTranslatedObjectPath(connection.CurrentUserId, path));
            // Set to succeeded whatever the count, so a path with no links still reports success.
            result.Value = CornerstoneDeleteQuickLinkResult.CornerstoneDeleteQuickLinkResultValue.DeleteQuickLinkSucceeded;

            // success
            CornerstoneResult.CheckResult(deleteResult);
        }
        catch (Exception e)
        {
            // This method has only the generic catch, so a CornerstoneServerException is logged
            // and marked failed here rather than passed to HandleCornerstoneException.
            connection.LogException(e);

            result.Value = CornerstoneDeleteQuickLinkResult.CornerstoneDeleteQuickLinkResultValue.DeleteQuickLinkFailed;
        }

        // done
        return result;
    }

    #region DeleteQuickLinkAllSharedUsers

    private static CornerstoneDeleteQuickLinkResult quickLinkDeleteSharedUser(string quickLinkId)
    {
        // Deletes the link with this ticket id from the links shared with the current user. With
        // no matching row, Value keeps its initial value.
        CornerstoneDeleteQuickLinkResult result = new CornerstoneDeleteQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();
            DataTable table = null;

            IServerAPIResult deleteResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(deleteResult);

            DataRecord quickLink = deleteResult.Result as DataRecord;
            // Only the recipient is set in the query, with no ticket type. The id is then matched
            // row by row in code.
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_RECIPIENTID, connection.CurrentUserId);

            deleteResult = system.QuickLinkEnum(connection.SRTSession, quickLink, 0, 0, 0, Int32.MaxValue);
            CornerstoneResult.CheckResult(deleteResult);

            if (deleteResult.ErrorCode == 0 &&
                ((table = deleteResult.Result as DataTable) != null) &&
                table.Count != 0)
            {
                for (int i = 0; i < table.Count; i++)
                {
                    quickLink = table[i];
                    string ownerId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_OWNERID]);
                    string recipientId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_RECIPIENTID]);
                    string quickLinkIDTmp = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_TICKETID]);
                    // Both comparisons are exact and case-sensitive. A row with the same id but a
                    // different recipient is left alone.
                    if (quickLinkIDTmp != quickLinkId || recipientId != connection.CurrentUserId)
                        continue;

                    // Deletes by the id the caller passed. If several rows match, the delete is
                    // issued once per row and Value reflects the last one.
                    deleteResult = system.QuickLinkDelete(connection.SRTSession, quickLinkId);
                    if (deleteResult.ErrorCode == 0)
                        result.Value = CornerstoneDeleteQuickLinkResult.CornerstoneDeleteQuickLinkResultValue.DeleteQuickLinkSucceeded;
                    else
                        result.Value = CornerstoneDeleteQuickLinkResult.CornerstoneDeleteQuickLinkResultValue.DeleteQuickLinkFailed;
                    CornerstoneResult.CheckResult(deleteResult);
                }
            }
            // After the loop deleteResult holds the last delete's result, or the enumeration's
            // result when nothing matched.
            CornerstoneResult.CheckResult(deleteResult);
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneDeleteQuickLinkResult.CornerstoneDeleteQuickLinkResultValue.DeleteQuickLinkFailed;
        }

        // done
        return result;
    }
    #endregion

    private static CornerstoneResolveQuickLinkUrlResult quickLinkResolveUrl(string quickLinkId)
    {
        // Resolves the id in the current session and returns the link's public URL.
        CornerstoneResolveQuickLinkUrlResult result = new CornerstoneResolveQuickLinkUrlResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();

            // If the lookup reports an error, the result is returned untouched: no server call is
            // made and Value and ServerResult stay unset.
            CornerstoneLookupUserParameterResult userHit = userLookupUser("");
            if (userHit.HasError)
                return result;

            // Resolution uses the session, unlike the three-argument quickLinkResolve, which uses
            // CORNER_USER_DEFAULT_DOMAIN.
            IServerAPIResult resolveResult = system.QuickLinkResolve(connection.SRTSession, quickLinkId);
            if (resolveResult.ErrorCode == 0)
            {
                DataRecord url = resolveResult.Result as DataRecord;
                result.Value = CornerstoneResolveQuickLinkUrlResult.CornerstoneResolveQuickLinkUrlResultValue.ResolveQuickLinkSucceeded;
                // The URL is the resolved record's public link.
                result.QuickLinkUrl = Convert.ToString(url[CornerstoneServer.FXDB_CNAME_PUBLINK]);
            }
            else
            {
                result.Value = CornerstoneResolveQuickLinkUrlResult.CornerstoneResolveQuickLinkUrlResultValue.ResolveQuickLinkFailed;
            }
            // ServerResult is set whether or not the resolve succeeded, so callers can read its
            // ErrorCode after a failure.
            result.ServerResult = resolveResult;
            CornerstoneResult.CheckResult(resolveResult);
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneResolveQuickLinkUrlResult.CornerstoneResolveQuickLinkUrlResultValue.ResolveQuickLinkFailed;
        }

        // done
        return result;
    }

    private static CornerstoneResolveQuickLinkResult quickLinkResolve(string quickLinkId, string userId, string recipientId)
    {
        // Copies the resolved ticket's columns into the result. UserType is then forced to "1"
        // when the given recipient has no home folder.
        CornerstoneResolveQuickLinkResult result = new CornerstoneResolveQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();

            // Resolves against CORNER_USER_DEFAULT_DOMAIN instead of the connection's session.
            IServerAPIResult resolveResult = system.QuickLinkResolve(CORNER_USER_DEFAULT_DOMAIN, quickLinkId);
            if (resolveResult.ErrorCode == 0)
            {
                DataRecord quickLink = resolveResult.Result as DataRecord;

                // general info
                result.QuickLinkId = quickLink[CornerstoneServer.FXDB_CNAME_TICKETID].ToString();
                result.OwnerId = quickLink[CornerstoneServer.FXDB_CNAME_OWNERID].ToString();
                result.RecipientId = quickLink[CornerstoneServer.FXDB_CNAME_RECIPIENTID].ToString();
                result.TicketDate = quickLink[CornerstoneServer.FXDB_CNAME_TICKETDATE].ToString();
                result.ExpireType = quickLink["expiretype"].ToString();
                result.ExpireUses = quickLink[CornerstoneServer.FXDB_CNAME_EXPIREUSES].ToString();
                result.TicketStub = quickLink["ticketstub"].ToString();
                result.AccessCount = quickLink[CornerstoneServer.FXDB_CNAME_ACCESSCOUNT].ToString();
                result.Description = quickLink[CornerstoneServer.FXDB_CNAME_EMAILMSG].ToString();
                result.Permissions = quickLink[CornerstoneServer.FXDB_CNAME_QLPERMS].ToString();
                result.IsDirectory = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTISDIR].ToString();
                result.UserType = quickLink[CornerstoneServer.FXDB_CNAME_USERTYPE].ToString();
                result.ObjectId = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTGUID].ToString();
                result.ObjectHash = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTHASH].ToString();
                // The `as string` cast gives null for a value that is not a string. That null, or
                // an empty ticket name, falls back to the object name.
                result.ObjectName = quickLink[CornerstoneServer.FXDB_CNAME_TICKETNAME] as string;
                if (String.IsNullOrEmpty(result.ObjectName))
                    result.ObjectName = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTNAME].ToString();
                // Strips the owner's home folder, e.g. "H/docs/a.txt" with home "H/" gives
                // "docs/a.txt". A name outside that folder stays whole.
                result.TranslatedPath = getTranslatedUserPath(result.OwnerId, result.ObjectName, null);
                result.QuickLinkUNC = quickLink[CornerstoneServer.FXDB_CNAME_QLUNC].ToString();
                // Convert.ToInt32 throws FormatException for a non-numeric ticket type, which
                // lands in the generic catch and marks the result failed.
                result.TicketType = Convert.ToInt32(quickLink[CornerstoneServer.FXDB_CNAME_TICKETTYPE].ToString());

                // Looks up recipientId's home folder. An empty value overrides the UserType read
                // from the record.
                CornerstoneLookupUserParameterResult userResult = CornerstoneServer.UserGetParameterByUserId(CornerstoneServer.FXDB_USER_CNAME_HOMEDIR, recipientId, null);
                if (string.IsNullOrEmpty (userResult.UserParameterValue))
                    result.UserType = "1";

                result.Value = CornerstoneResolveQuickLinkResult.CornerstoneResolveQuickLinkResultValue.ResolveQuickLinkSucceeded;
            }
            else
            {
                result.Value = CornerstoneResolveQuickLinkResult.CornerstoneResolveQuickLinkResultValue.ResolveQuickLinkFailed;
            }
            // ServerResult is assigned after this check, so an exception thrown by the check
            // leaves it unset.
            CornerstoneResult.CheckResult(resolveResult, SR_E_EOR);
            result.ServerResult = resolveResult;
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneResolveQuickLinkResult.CornerstoneResolveQuickLinkResultValue.ResolveQuickLinkFailed;
        }

        // done
        return result;
    }

    private static CornerstoneResolveQuickLinkResult quickLinkResolve(string quickLinkId)
    {
        // Finds the link by enumerating tickets of the quick-link type with this id, then copies
        // the first exact match into the result.
        CornerstoneResolveQuickLinkResult result = new CornerstoneResolveQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();
            DataTable table = null;


            IServerAPIResult resolveResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(resolveResult);


            DataRecord quickLink = resolveResult.Result as DataRecord;
            // The ticket id and type are the only filters. The loop below still compares the id
            // exactly, since rows come back from the server.
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETID, quickLinkId);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETTYPE, String.Format("{0}", (int)CornerstoneServer.CornerstoneTicketType.QuickLink));

            resolveResult = system.QuickLinkEnum(connection.SRTSession, quickLink, 0, 0, 0, Int32.MaxValue);
            CornerstoneResult.CheckResult(resolveResult);

            if (resolveResult.ErrorCode == 0 &&
                ((table = resolveResult.Result as DataTable) != null) &&
                table.Count != 0)
            {
                for (int i = 0; i < table.Count; i++)
                {
                    quickLink = table[i];
                    string name = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_OBJECTNAME]);
                    string ownerId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_OWNERID]);
                    string recipientId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_RECIPIENTID]);
                    string quickLinkIDTmp = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_TICKETID]);
                    // The comparison is exact and case-sensitive, unlike quickLinkGetPermissions,
                    // which compares lower-cased ids.
                    if (quickLinkIDTmp != quickLinkId)
                        continue;

                    // general info
                    result.QuickLinkId = quickLink[CornerstoneServer.FXDB_CNAME_TICKETID].ToString();
                    result.OwnerId = quickLink[CornerstoneServer.FXDB_CNAME_OWNERID].ToString();
                    result.RecipientId = quickLink[CornerstoneServer.FXDB_CNAME_RECIPIENTID].ToString();
                    result.TicketDate = quickLink[CornerstoneServer.FXDB_CNAME_TICKETDATE].ToString();
                    result.ExpireType = quickLink["expiretype"].ToString();
                    result.ExpireUses = quickLink[CornerstoneServer.FXDB_CNAME_EXPIREUSES].ToString();
                    result.TicketStub = quickLink["ticketstub"].ToString();
                    result.AccessCount = quickLink[CornerstoneServer.FXDB_CNAME_ACCESSCOUNT].ToString();
                    result.Description = quickLink[CornerstoneServer.FXDB_CNAME_EMAILMSG].ToString();
                    result.Permissions = quickLink[CornerstoneServer.FXDB_CNAME_QLPERMS].ToString();
                    result.IsDirectory = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTISDIR].ToString();
                    result.UserType = quickLink[CornerstoneServer.FXDB_CNAME_USERTYPE].ToString();
                    result.ObjectId = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTGUID].ToString();
                    result.ObjectHash = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTHASH].ToString();
                    // Unlike the three-argument overload, ObjectName comes only from the object
                    // name column, never from the ticket name.
                    result.ObjectName = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTNAME].ToString();
                    result.TranslatedPath = getTranslatedUserPath(result.OwnerId, result.ObjectName, null);
                    result.QuickLinkUNC = quickLink[CornerstoneServer.FXDB_CNAME_QLUNC].ToString();
                    result.Name = quickLink[CornerstoneServer.FXDB_CNAME_NAME].ToString();

                    // IsDirectory is recomputed from the UNC path and replaces the column value
                    // read a few lines up.
                    CornerstoneBooleanResult dirCheck = CornerstoneServer.IsDirectory(result.QuickLinkUNC, null);
                    result.IsDirectory = dirCheck.BooleanValue ? "1" : "0";

                    // Only the first matching row is used.
                    break;
                }
            }

            // Value is not set to succeeded anywhere in this overload. A found link shows as a
            // non-empty QuickLinkId and the other fields.
            CornerstoneResult.CheckResult(resolveResult);
            result.ServerResult = resolveResult;
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneResolveQuickLinkResult.CornerstoneResolveQuickLinkResultValue.ResolveQuickLinkFailed;
        }

        // done
        return result;
    }

    private static string getTranslatedObjectPath(string userId, string path)
    {
        // The object name a share stores: the owner's home folder followed by the path within it.
        CornerstoneLookupUserParameterResult homeDir = CornerstoneServer.UserGetParameterByUserId(CornerstoneServer.FXDB_USER_CNAME_HOMEDIR, userId, null);
        // Plain concatenation with no separator added: home "H/" and path "docs/a.txt" give
        // "H/docs/a.txt". A null home value leaves path as it is.
        return homeDir.UserParameterValue + path;
    }

    private static string getTranslatedUserPath(string userId, string objectName, string sessionId = null)
    {
        // The path the owner sees: the object name without the owner's home folder. A name outside
        // that folder, such as a quick send's folder, is returned as it is.
        string homeDir = CornerstoneServer.UserGetParameterByUserId(CornerstoneServer.FXDB_USER_CNAME_HOMEDIR, userId, sessionId).UserParameterValue;
        // The prefix test ignores case, so home "H/" strips "h/docs/x" to "docs/x". An empty home
        // folder returns objectName unchanged.
        if (!String.IsNullOrEmpty(homeDir) && objectName.StartsWith(homeDir, StringComparison.OrdinalIgnoreCase))
            return objectName.Substring(homeDir.Length);
        return objectName;
    }

    private static CornerstoneEnumerateQuickLinkResult quickLinkEnumeratePath(string path)
    {
        // The current user's links on path.
        string userId = CornerstoneServerConnection.GetCurrentConnection().CurrentUserId;
        // Rows are matched on exact equality with the translated path, so links on files inside a
        // folder are not listed.
        return quickLinkEnumerate(CornerstoneServer.FXDB_CNAME_OWNERID, CornerstoneServer.FXDB_CNAME_OBJECTNAME, getTranslatedObjectPath(userId, path));
    }

    private static CornerstoneEnumerateQuickLinkResult quickLinkEnumerateRecentlyShared()
    {
        // The links shared with the current user that are still marked recent.
        return quickLinkEnumerate(CornerstoneServer.FXDB_CNAME_RECIPIENTID, CornerstoneServer.FXDB_CNAME_ISRECENT, "1");
    }

    // The columns of an enumerated link. The ticket password (ticketstub) is not handed out.
    private static readonly string[] quickLinkColumns = { FXDB_CNAME_SERVERID, FXDB_CNAME_TICKETID, FXDB_CNAME_OWNERID,
        FXDB_CNAME_RECIPIENTID, FXDB_CNAME_TICKETDATE, FXDB_CNAME_EXPIRETYPE, FXDB_CNAME_TICKET_EXPIREVALUE, FXDB_CNAME_EXPIREUSES,
        FXDB_CNAME_ACCESSCOUNT, FXDB_CNAME_AUTHREQUIRED, FXDB_CNAME_QLPERMS, FXDB_CNAME_USERTYPE, FXDB_CNAME_OBJECTGUID,
        FXDB_CNAME_OBJECTHASH, FXDB_CNAME_OBJECTNAME, FXDB_CNAME_PUBLINK, FXDB_CNAME_EMAILME, FXDB_CNAME_EMAILRECIPIENT,
        FXDB_CNAME_EMAILRECEIPT, FXDB_CNAME_ISRECENT, FXDB_CNAME_SHARENAME, FXDB_CNAME_OBJECTISDIR, FXDB_CNAME_QLUNC,
        FXDB_CNAME_NAME, FXDB_CNAME_TICKETTYPE, FXDB_CNAME_TICKETNAME, FXDB_CNAME_EMAILTO, FXDB_CNAME_EMAILFROM,
        FXDB_CNAME_EMAILCC, FXDB_CNAME_EMAILBCC, FXDB_CNAME_EMAILMSG, FXDB_CNAME_EMAILSUBJ, FXDB_CNAME_DZ_FORMID };

    private static CornerstoneEnumerateQuickLinkResult quickLinkEnumerate(string userField, string field, string value)
    {
        // The quick links whose userField is the current user and whose field holds value, each as
        // a dictionary of its columns. A column a row lacks reads as "".
        CornerstoneEnumerateQuickLinkResult result = new CornerstoneEnumerateQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();

            IServerAPIResult enumResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(enumResult);

            DataRecord quickLink = enumResult.Result as DataRecord;
            // userField names which side the current user must be on: owner for
            // quickLinkEnumeratePath, recipient for quickLinkEnumerateRecentlyShared.
            quickLink.SetValue(userField, connection.CurrentUserId);
            quickLink.SetValue(field, value);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETTYPE, String.Format("{0}", (int)CornerstoneServer.CornerstoneTicketType.QuickLink));

            enumResult = system.QuickLinkEnum(connection.SRTSession, quickLink, 0, 0, 0, Int32.MaxValue);
            CornerstoneResult.CheckResult(enumResult);

            DataTable table = enumResult.Result as DataTable;
            // A null table gives an empty list while Value is still set to succeeded.
            for (int i = 0; table != null && i < table.Count; i++)
                result.QuickLinks.Add(quickLinkColumns.ToDictionary(c => c, c => Convert.ToString(table[i][c])));
            result.Value = CornerstoneEnumerateQuickLinkResult.CornerstoneEnumerateQuickLinkResultValue.EnumerateQuickLinkSucceeded;
            result.ServerResult = enumResult;
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneEnumerateQuickLinkResult.CornerstoneEnumerateQuickLinkResultValue.EnumerateQuickLinkFailed;
        }

        // done
        return result;
    }

    private static IServerAPIResult quickLinkEnumerateOwned(FileSystem system, DataRecord quickLink)
    {
        // The current user's own quick links that match the fields already set in quickLink.
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
        // The caller's record is changed in place. quickLinkModifyPermission and
        // quickLinkModifyPath then reuse it, with owner and type still set, for QuickLinkUpdate.
        quickLink.SetValue(CornerstoneServer.FXDB_CNAME_OWNERID, connection.CurrentUserId);
        quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETTYPE, String.Format("{0}", (int)CornerstoneServer.CornerstoneTicketType.QuickLink));
        return system.QuickLinkEnum(connection.SRTSession, quickLink, 0, 0, 0, Int32.MaxValue);
    }

    private static void quickLinkClearRecentFlag(string quicklink)
    {
        // The download passes "<ticketid>://": the ticket id is what comes before the colon. With no
        // link given, the mark is cleared on every link shared with the current user.
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();

            // Only links that quickLinkEnumerate returns, with the current user as recipient and
            // still marked recent, are considered. If that enumeration catches an exception, this
            // loop sees what it managed to add.
            foreach (var link in quickLinkEnumerateRecentlyShared().QuickLinks)
            {
                if (quicklink != null && !link[CornerstoneServer.FXDB_CNAME_TICKETID].Equals(quicklink.Split(':')[0], StringComparison.OrdinalIgnoreCase))
                    continue;

                // execute
                IServerAPIResult updateResult = system.QuickLinkCreateDataRow();
                CornerstoneResult.CheckResult(updateResult);

                DataRecord quickLink = updateResult.Result as DataRecord;
                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETID, link[CornerstoneServer.FXDB_CNAME_TICKETID]);
                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_ISRECENT, "0");
                updateResult = system.QuickLinkUpdate(connection.SRTSession, quickLink);
                CornerstoneResult.CheckResult(updateResult);
            }
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);
        }
    }

    private static void quickLinkClearRecentlyShared()
    {
        // Passing null skips the id test in quickLinkClearRecentFlag, so every recent link is
        // cleared.
        quickLinkClearRecentFlag(null);
    }

    private static CornerstoneUnshareQuickLinkResult quickLinkUnshare(string quicklink)
    {
        // Removes that link of the current user.
        return quickLinkUnshareWhere(CornerstoneServer.FXDB_CNAME_TICKETID, quicklink);
    }

    private static CornerstoneUnshareQuickLinkResult quickLinkUnshareAll(string objectGUID)
    {
        // Removes every link of the current user on that object.
        return quickLinkUnshareWhere(CornerstoneServer.FXDB_CNAME_OBJECTGUID, objectGUID);
    }

    private static CornerstoneUnshareQuickLinkResult quickLinkUnshareWhere(string field, string value)
    {
        // Value stays failed when the current user has no such link.
        CornerstoneUnshareQuickLinkResult result = new CornerstoneUnshareQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();

            // The blank row becomes the filter; quickLinkDeleteOwned adds the field, owner and
            // ticket type.
            IServerAPIResult unshareResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(unshareResult);

            // execute
            if (quickLinkDeleteOwned(system, unshareResult.Result as DataRecord, field, value) != 0)
                result.Value = CornerstoneUnshareQuickLinkResult.CornerstoneUnshareQuickLinkResultValue.UnshareQuickLinkSucceeded;
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneUnshareQuickLinkResult.CornerstoneUnshareQuickLinkResultValue.UnshareQuickLinkFailed;
        }

        // done
        return result;
    }

    private static int quickLinkDeleteOwned(FileSystem system, DataRecord quickLink, string field, string value)
    {
        // Deletes the current user's quick links whose field holds value and returns how many. An
        // empty value would match every link, so it deletes none. A failed call throws.
        if (String.IsNullOrEmpty(value))
            return 0;
        // The field is set on the caller's record before quickLinkEnumerateOwned adds the owner
        // and ticket type, so all three filter the enumeration.
        quickLink.SetValue(field, value);
        IServerAPIResult deleteResult = quickLinkEnumerateOwned(system, quickLink);
        CornerstoneResult.CheckResult(deleteResult);

        DataTable table = deleteResult.Result as DataTable;
        for (int i = 0; table != null && i < table.Count; i++)
        {
            // Each row is deleted by its own ticket id. A failing delete stops the loop at its
            // check, and the rows after it are not deleted.
            deleteResult = system.QuickLinkDelete(CornerstoneServerConnection.GetCurrentConnection().SRTSession, Convert.ToString(table[i][CornerstoneServer.FXDB_CNAME_TICKETID]));
            CornerstoneResult.CheckResult(deleteResult);
        }
        // The count is the number of rows found. For example, three owned links on one object GUID
        // return 3 and make quickLinkUnshareWhere succeed.
        return table == null ? 0 : table.Count;
    }

    private static CornerstoneModifyQuickLinkPermissionsResult quickLinkModifyPermission(string path, string username, string permissions, string quicklink)
    {
        // The link is found by its id among the current user's own links; path and username are
        // not needed for that. Value stays failed when there is no such link.
        CornerstoneModifyQuickLinkPermissionsResult result = new CornerstoneModifyQuickLinkPermissionsResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();
            DataTable table = null;

            IServerAPIResult modifyResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(modifyResult);

            DataRecord quickLink = modifyResult.Result as DataRecord;
            // A null or empty id is still set here. The emptiness check below stops it from
            // reaching QuickLinkUpdate.
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETID, quicklink);
            // Adds owner and ticket type to the record, so the enumeration returns this id only if
            // the current user owns it.
            modifyResult = quickLinkEnumerateOwned(system, quickLink);
            CornerstoneResult.CheckResult(modifyResult);

            // execute
            if (!String.IsNullOrEmpty(quicklink) && (table = modifyResult.Result as DataTable) != null && table.Count != 0)
            {
                // The update sends this same record, which holds the ticket id, owner, ticket type
                // and the new permission list, e.g. "download" becomes
                // CORNER_QUICKLINK_PERM_DOWNLOAD.
                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_QLPERMS, quickLinkPermissionValues(permissions));
                modifyResult = system.QuickLinkUpdate(connection.SRTSession, quickLink);
                CornerstoneResult.CheckResult(modifyResult);
                result.Value = CornerstoneModifyQuickLinkPermissionsResult.CornerstoneModifyQuickLinkPermissionsResultValue.ModifyQuickLinkPermissionsSucceeded;
            }
            // Holds the update's result after a change, or the enumeration's result when no link
            // matched.
            result.ServerResult = modifyResult;
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneModifyQuickLinkPermissionsResult.CornerstoneModifyQuickLinkPermissionsResultValue.ModifyQuickLinkPermissionsFailed;
        }

        // done
        return result;
    }

    private static CornerstoneModifyQuickLinkPathResult quickLinkModifyPath(string path, string newPath)
    {
        // After a rename, the current user's links on path (or, for a folder, under it) name the
        // new path. ServerResult is set before each check, since the rename reads it.
        CornerstoneModifyQuickLinkPathResult result = new CornerstoneModifyQuickLinkPathResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();
            // Both paths are translated the same way, so the prefix obj can be cut from stored
            // names and replaced by newObj.
            string obj = getTranslatedObjectPath(connection.CurrentUserId, path);
            string newObj = getTranslatedObjectPath(connection.CurrentUserId, newPath);

            IServerAPIResult modifyResult = system.QuickLinkCreateDataRow();
            result.ServerResult = modifyResult;
            CornerstoneResult.CheckResult(modifyResult);

            DataRecord quickLink = modifyResult.Result as DataRecord;
            // The blank row carries no object filter, so all of the current user's links are
            // enumerated and narrowed by quickLinkIsOnPath below.
            modifyResult = quickLinkEnumerateOwned(system, quickLink);
            result.ServerResult = modifyResult;
            CornerstoneResult.CheckResult(modifyResult);

            // execute
            DataTable table = modifyResult.Result as DataTable;
            for (int i = 0; table != null && i < table.Count; i++)
            {
                string name = Convert.ToString(table[i][CornerstoneServer.FXDB_CNAME_OBJECTNAME]);
                // Skips links on other objects, including names such as "H/docs2/x" when obj is
                // "H/docs".
                if (!quickLinkIsOnPath(name, obj))
                    continue;

                // Replaces only the leading obj: with obj "H/docs" and newObj "H/papers",
                // "H/docs/a.txt" becomes "H/papers/a.txt".
                name = newObj + name.Substring(obj.Length);
                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETID, Convert.ToString(table[i][CornerstoneServer.FXDB_CNAME_TICKETID]));
                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_OBJECTNAME, name);
                // The name and share name take the last segment of the new object name, "a.txt" in
                // that example.
                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_NAME, System.IO.Path.GetFileName(name));
                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_SHARENAME, System.IO.Path.GetFileName(name));
                modifyResult = system.QuickLinkUpdate(connection.SRTSession, quickLink);
                result.ServerResult = modifyResult;
                CornerstoneResult.CheckResult(modifyResult);
            }
            result.Value = CornerstoneModifyQuickLinkPathResult.CornerstoneModifyQuickLinkPathResultValue.ModifyQuickLinkPathSucceeded;
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneModifyQuickLinkPathResult.CornerstoneModifyQuickLinkPathResultValue.ModifyQuickLinkPathFailed;
        }

        // done
        return result;
    }

    /// <summary>
    /// The test is ordinal and case-sensitive, and it treats only "/" as a separator: "H/docs/a" is
    /// on "H/docs", but "H/docs2" and "h/docs/a" are not.
    /// </summary>
    private static bool quickLinkIsOnPath(string name, string obj)
    {
        // A stored object name is on obj when it is obj itself or lies inside the folder obj.
        return name == obj || name.StartsWith(obj + "/", StringComparison.Ordinal);
    }

    private static CornerstonePathIsSharedResult quickLinkIsPathShared(string path)
    {
        // Whether the current user has a link on path or, for a folder, under it.
        CornerstonePathIsSharedResult result = new CornerstonePathIsSharedResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();
            // Object names are stored translated, so the path is translated before comparing.
            string obj = getTranslatedObjectPath(connection.CurrentUserId, path);

            IServerAPIResult sharedResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(sharedResult);

            sharedResult = quickLinkEnumerateOwned(system, sharedResult.Result as DataRecord);
            CornerstoneResult.CheckResult(sharedResult);

            DataTable table = sharedResult.Result as DataTable;
            // The loop stops at the first link on or under the path. A null table leaves IsShared
            // at its initial value.
            for (int i = 0; table != null && i < table.Count && !result.IsShared; i++)
                result.IsShared = quickLinkIsOnPath(Convert.ToString(table[i][CornerstoneServer.FXDB_CNAME_OBJECTNAME]), obj);
            // Succeeded means the enumeration completed; the answer itself is in IsShared.
            result.Value = Cornerstone.Preview.Interfaces.Result.Value.OPERATION_SUCCEEDED;
            result.ServerResult = sharedResult;
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            // Value is not set here, so after a logged exception it keeps its initial value.
            connection.LogException(e);
        }

        // done
        return result;
    }

    private static string quickLinkGetPermissions(string quickLinkId, string path, string sessionId)
    {
        // As quickSendGetPermissions, for the quick-link ticket type: the link's permissions, with
        // List added at the root of a shared folder.
        string result = "";
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();
            DataTable table = null;

            IServerAPIResult permissionsResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(permissionsResult);

            DataRecord quickLink = permissionsResult.Result as DataRecord;
            // Matches the ticket id and quick-link type; the row is still checked below by a
            // case-insensitive id comparison.
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETID, quickLinkId);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETTYPE, String.Format("{0}", (int)CornerstoneServer.CornerstoneTicketType.QuickLink));

            permissionsResult = system.QuickLinkEnum(connection.SRTSession, quickLink, 0, 0, 0, Int32.MaxValue);
            CornerstoneResult.CheckResult(permissionsResult);

            // The table is re-read on every pass. A null or empty table leaves result as "".
            for (int i = 0; (table = permissionsResult.Result as DataTable) != null && i < table.Count; i++)
            {
                quickLink = table[i];
                string qlPerms = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_QLPERMS]);
                // Ids are compared lower-cased, so "AB12" finds "ab12".
                if (Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_TICKETID]).ToLower() != quickLinkId.ToLower())
                    continue;

                // The List bit is added only for a path ending in "://", the link's own root, when
                // IsDirectory reports it as a folder. Deeper paths keep the stored permissions. A
                // null path throws here and is logged.
                if (path.EndsWith("://") && IsDirectory(path, sessionId).BooleanValue)
                    qlPerms = CornerstoneServerFileElement.SetPermission(qlPerms, CornerstoneServerFileElementPermissionBit.List);
                // Only the first matching row is used; its permissions pass through
                // SanitizePermissions before return.
                result = CornerstoneServerFileElement.SanitizePermissions(qlPerms);
                break;
            }
        }
        catch (CornerstoneServerException e)
        {
            CornerstoneServerException.HandleCornerstoneException(e);
        }
        catch (Exception e)
        {
            connection.LogException(e);
        }

        // done
        return result;
    }

    private static bool quickLinkEFSAuthenticationRequired()
    {
        // The server setting EFSAuthRequired: links must be opened with authentication when "1".
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();
        // This read is outside any try, so an exception from the connection or the params lookup
        // reaches the caller. Only the exact string "1" returns true.
        return ((Params)connection.SRTServer.Params)[FX_REGVAL_SHARED_EFS_AUTHREQUIRED] == "1";
    }
}
