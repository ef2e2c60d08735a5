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
        CornerstoneDeleteQuickLinkResult result = new CornerstoneDeleteQuickLinkResult();
        result = quickLinkDeleteSharedUser(quickLinkId);
        return result;
    }

	/// <summary>
	/// Each public member below only forwards to the private worker of the same name starting in
	/// lower case.
	/// </summary>
	public static CornerstoneResolveQuickLinkUrlResult QuickLinkResolveUrl(string quickLinkId)
	{
		CornerstoneResolveQuickLinkUrlResult result = new CornerstoneResolveQuickLinkUrlResult();
		result = quickLinkResolveUrl(quickLinkId);
		return result;
	}

	public static CornerstoneResolveQuickLinkResult ResolveQuickLink(string quickLinkId, string userId, string recipientId)
	{
		CornerstoneResolveQuickLinkResult result = new CornerstoneResolveQuickLinkResult();
		result = quickLinkResolve(quickLinkId, userId, recipientId);
		return result;
	}

	public static CornerstoneResolveQuickLinkResult ResolveQuickLink(string quickLinkId)
	{
		CornerstoneResolveQuickLinkResult result = new CornerstoneResolveQuickLinkResult();
		result = quickLinkResolve(quickLinkId);
		return result;
	}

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
        // Returns the current user's existing self-share of path if there is one. Otherwise it
        // shares path with the current user and returns the new link.
        CornerstoneCreateQuickLinkResult result = new CornerstoneCreateQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();
            DataTable table = null;
            // The translated form is what gets compared with stored names. The untranslated path
            // is what QuickLinkShare receives below.
            string obj = getTranslatedObjectPath(connection.CurrentUserId, path);


            IServerAPIResult createResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(createResult);


            DataRecord quickLink = createResult.Result as DataRecord;
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_AUTHREQUIRED, "0");
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_OWNERID, connection.CurrentUserId);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_RECIPIENTID, connection.CurrentUserId);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_OBJECTNAME, obj);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETTYPE, String.Format("{0}", (int)CornerstoneServer.CornerstoneTicketType.QuickLink));


            createResult = system.QuickLinkEnum(connection.SRTSession, quickLink, 0, 0, 0, Int32.MaxValue);
            CornerstoneResult.CheckResult(createResult);

            // An existing link is reused only if it was shared to its own owner and names the same
            // translated object. If nothing matches, execution falls through and a new link is
            // created. A nonzero error code skips the loop and goes to the else branch instead.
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
                    // Rows whose owner and recipient differ are skipped, so only a self-share is
                    // ever returned.
                    if (ownerId != recipientId)
                        continue;
                    // ToLower on both sides makes the comparison case-insensitive, so a stored
                    // "Docs/A.txt" matches "docs/a.txt".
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
            // Shares only with the current user's own username.
            createResult = system.QuickLinkShare(connection.SRTSession, path, connection.CurrentUsername, quickLink);
            CornerstoneResult.CheckResult(createResult);

            // return
            if (createResult.ErrorCode == 0)
            {
                result.Value = CornerstoneCreateQuickLinkResult.CornerstoneCreateQuickLinkResultValue.CreateQuickLinkSucceeded;
                // The public link and id are read back from the record handed to QuickLinkShare,
                // not from createResult.
                result.PublicLink = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_PUBLINK]);
                result.QuickLinkId = Convert.ToString(quickLink[CornerstoneServer.FXDB_CNAME_TICKETID]);
            }

            // fail out
            else
            {
                result.Value = CornerstoneCreateQuickLinkResult.CornerstoneCreateQuickLinkResultValue.CreateQuickLinkFailed;
            }
            CornerstoneResult.CheckResult(createResult);
        }
        catch (CornerstoneServerException e)
        {
            // Server exceptions go to HandleCornerstoneException and Value is left as it was. Any
            // other exception is logged and reported as failed.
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
        // Builds a link record from the options and shares path with the listed recipients. Flags
        // are stored as the strings "1" and "0".
        CornerstoneCreateQuickLinkResult result = new CornerstoneCreateQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();


        // validate
        try
        {
            // quicklink
            FileSystem system = connection.CreateFileSystem();

            // permissions
            string p = "";
            // These are substring tests, so the order and separators in permissions do not matter.
            // "edit" grants the delete permission. "view|edit" gives CORNER_QUICKLINK_PERM_VIEW
            // and CORNER_QUICKLINK_PERM_DELETE joined by a comma, and input with none of the three
            // words gives "".
            if (permissions.Contains("view"))
                p += ("," + CORNER_QUICKLINK_PERM_VIEW);
            if (permissions.Contains("download"))
                p += ("," + CORNER_QUICKLINK_PERM_DOWNLOAD);
            if (permissions.Contains("edit"))
                p += ("," + CORNER_QUICKLINK_PERM_DELETE);
            // Every item was prefixed with a comma, so trimming commas leaves a plain
            // comma-separated list.
            p = p.Trim(new char[] { ',' });

            IServerAPIResult createResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(createResult);

            DataRecord quickLink = createResult.Result as DataRecord;
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_QLPERMS, p);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILME, emailMe ? "1" : "0");
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILRECIPIENT, emailRecipient ? "1" : "0");
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILFROM, from);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILRECEIPT, returnReceipt ? "1" : "0");
            // The "expiretype" column name is a literal here and in both resolve methods; all of
            // them must stay identical.
            quickLink.SetValue("expiretype", expireyType);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKET_EXPIREVALUE, expireyInfo);
            quickLink.SetValue(CornerstoneServer.FXDB_CNAME_TICKETTYPE, String.Format("{0}", (int)CornerstoneServer.CornerstoneTicketType.QuickLink));

            // share
            if (users != null)
            {
                // find recipients
                string[] entries = users.Split(new char[]{'|'});
                // users is reused to collect the resolved names, replacing the input.
                users = "";
                foreach (string entry in entries)
                {
                    long id = 0;
                    if (Int64.TryParse(entry, out id))
                    {
                        string ntAccount = userFindUserParameter(entry, "Username");
                        if (!String.IsNullOrEmpty(ntAccount))
                            users += ("," + ntAccount);
                    }
                    else if (!entry.Contains("@"))
                    {
                        string ntAccount = userFindUserParameter(entry, "Username");
                        if (!String.IsNullOrEmpty(ntAccount))
                            users += ("," + ntAccount);
                    }
                    else
                    {
                        users += ("," + entry);
                    }
                }
                // If nothing resolves, users ends up as "".
                users = users.Trim(new char[] {','});

                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_QLPERMS, permissions);
                quickLink.SetValue(CornerstoneServer.FXDB_CNAME_EMAILMSG, message);
                createResult = system.QuickLinkShare(connection.SRTSession, path, users, quickLink);
                // Failed is recorded before CheckResult so that it is already in place if the
                // check throws.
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

            result.Value = CornerstoneCreateQuickLinkResult.CornerstoneCreateQuickLinkResultValue.CreateQuickLinkFailed;
        }

        // done
        return result;
    }

    private static CornerstoneDeleteQuickLinkResult quickLinkDelete(string path)
    {
        CornerstoneDeleteQuickLinkResult result = new CornerstoneDeleteQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem system = connection.CreateFileSystem();

            // execute
            IServerAPIResult deleteResult = system.QuickLinkCreateDataRow();
            CornerstoneResult.CheckResult(deleteResult);

            // success
            CornerstoneResult.CheckResult(deleteResult);
        }
        catch (Exception e)
        {
            connection.LogException(e);

            result.Value = CornerstoneDeleteQuickLinkResult.CornerstoneDeleteQuickLinkResultValue.DeleteQuickLinkFailed;
        }

        // done
        return result;
    }

    #region DeleteQuickLinkAllSharedUsers

    private static CornerstoneDeleteQuickLinkResult quickLinkDeleteSharedUser(string quickLinkId)
    {
        // Removes a link from the current user's list of links shared with them. The current user
        // must be the recipient.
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
                    // The id match is exact and case-sensitive. The recipient is checked again
                    // here, so rows shared to anyone else are never deleted. The loop does not
                    // stop at a match, so every matching row gets a delete. If no row matches,
                    // Value keeps its default.
                    if (quickLinkIDTmp != quickLinkId || recipientId != connection.CurrentUserId)
                        continue;

                    deleteResult = system.QuickLinkDelete(connection.SRTSession, quickLinkId);
                    if (deleteResult.ErrorCode == 0)
                        result.Value = CornerstoneDeleteQuickLinkResult.CornerstoneDeleteQuickLinkResultValue.DeleteQuickLinkSucceeded;
                    else
                        result.Value = CornerstoneDeleteQuickLinkResult.CornerstoneDeleteQuickLinkResultValue.DeleteQuickLinkFailed;
                    // A failed delete throws from here and leaves the loop.
                    CornerstoneResult.CheckResult(deleteResult);
                }
            }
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
        CornerstoneResolveQuickLinkUrlResult result = new CornerstoneResolveQuickLinkUrlResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();

            // If this user lookup reports an error, the default result is returned and no resolve
            // is attempted.
            CornerstoneLookupUserParameterResult userHit = userLookupUser("");
            if (userHit.HasError)
                return result;

            IServerAPIResult resolveResult = system.QuickLinkResolve(connection.SRTSession, quickLinkId);
            if (resolveResult.ErrorCode == 0)
            {
                DataRecord url = resolveResult.Result as DataRecord;
                result.Value = CornerstoneResolveQuickLinkUrlResult.CornerstoneResolveQuickLinkUrlResultValue.ResolveQuickLinkSucceeded;
                // The URL is the string form of the whole Result object.
                result.QuickLinkUrl = Convert.ToString(resolveResult.Result);
            }
            else
            {
                result.Value = CornerstoneResolveQuickLinkUrlResult.CornerstoneResolveQuickLinkUrlResultValue.ResolveQuickLinkFailed;
            }
            // ServerResult is set before the check, so the returned result carries it even when
            // the check throws.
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
        CornerstoneResolveQuickLinkResult result = new CornerstoneResolveQuickLinkResult();
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        // validate
        try
        {
            FileSystem system = connection.CreateFileSystem();

            // Resolves with CORNER_USER_DEFAULT_DOMAIN as the first argument, where the other
            // calls pass the session.
            IServerAPIResult resolveResult = system.QuickLinkResolve(CORNER_USER_DEFAULT_DOMAIN, quickLinkId);
            if (resolveResult.ErrorCode == 0)
            {
                // Every field except the ticket name goes through ToString, so a null value throws
                // and the general catch reports ResolveQuickLinkFailed.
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
                // "as string" yields null for a non-string value. A null or empty ticket name
                // falls back to the object name, which also feeds TranslatedPath.
                result.ObjectName = quickLink[CornerstoneServer.FXDB_CNAME_TICKETNAME] as string;
                if (String.IsNullOrEmpty(result.ObjectName))
                    result.ObjectName = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTNAME].ToString();
                result.TranslatedPath = getTranslatedUserPath(result.OwnerId, result.ObjectName, null);
                result.QuickLinkUNC = quickLink[CornerstoneServer.FXDB_CNAME_QLUNC].ToString();
                // Convert.ToInt32 throws on a non-numeric ticket type, which also ends as
                // ResolveQuickLinkFailed.
                result.TicketType = Convert.ToInt32(quickLink[CornerstoneServer.FXDB_CNAME_TICKETTYPE].ToString());

                // A recipient with no home directory value is reported as UserType "1", overriding
                // the stored user type.
                CornerstoneLookupUserParameterResult userResult = CornerstoneServer.UserGetParameterByUserId(CornerstoneServer.FXDB_USER_CNAME_HOMEDIR, recipientId, null);
                if (string.IsNullOrEmpty (userResult.UserParameterValue))
                    result.UserType = "1";

                result.Value = CornerstoneResolveQuickLinkResult.CornerstoneResolveQuickLinkResultValue.ResolveQuickLinkSucceeded;
            }
            else
            {
                result.Value = CornerstoneResolveQuickLinkResult.CornerstoneResolveQuickLinkResultValue.ResolveQuickLinkFailed;
            }
            CornerstoneResult.CheckResult(resolveResult, SR_E_EOR);
            // ServerResult is set only after the check, so it stays unset when the check throws.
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
            // The id and ticket type are set on the record passed to the enumeration. The loop
            // still requires an exact, case-sensitive id match.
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
                    // Unlike the three-argument overload, there is no ticket-name fallback here.
                    result.ObjectName = quickLink[CornerstoneServer.FXDB_CNAME_OBJECTNAME].ToString();
                    result.TranslatedPath = getTranslatedUserPath(result.OwnerId, result.ObjectName, null);
                    result.QuickLinkUNC = quickLink[CornerstoneServer.FXDB_CNAME_QLUNC].ToString();
                    result.Name = quickLink[CornerstoneServer.FXDB_CNAME_NAME].ToString();

                    // The stored directory flag is replaced by a live check of the UNC path,
                    // giving "1" or "0".
                    CornerstoneBooleanResult dirCheck = CornerstoneServer.IsDirectory(result.QuickLinkUNC, null);
                    result.IsDirectory = dirCheck.BooleanValue ? "1" : "0";

                    // Only the first matching row is used. With no match, the result fields stay
                    // unset.
                    break;
                }
            }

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
}
