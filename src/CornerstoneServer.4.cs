/*
 * Wraps the Titan interop FileSystem API for the web UI. It covers path existence checks and
 * unique-name generation, folder and file creation or deletion, permission lookup, MIME-type
 * lookup, and streaming of file content to and from HTTP requests. Most public methods forward to
 * a private lower-case counterpart; the workers that talk to the server get the current
 * CornerstoneServerConnection, create a FileSystem and call it with the connection's SRTSession,
 * or with SRTQuickSendSession for quick-send. Chunked logged-in uploads share state across
 * requests through the session key "WebUi.Upload.Stream", which holds the open SRTStream between
 * the first and the last chunk. Downloads read the session values DownloadMimeType and
 * DownloadOriginalFile and write straight to the current HTTP response.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Configuration;
using SRT.Titan.Interop;

public static partial class CornerstoneServer
{
    public static CornerstonePathExistsResult DirectoryPathExists(string path)
    {
        CornerstonePathExistsResult result = new CornerstonePathExistsResult();
        // The object built on the line above is discarded, because directoryPathExists builds and
        // returns its own result, which is passed back unchanged.
        result = directoryPathExists(path);
        return result;
    }

    public static String DirectoryGetUniqueName(String path)
    {
        // The caller gets only the file-name part of the first free "name (n).ext" candidate, not
        // its folder.
        return directoryGetUniqueName(path);
    }

    ////////////////////////////////////////////////////
    //
    // File System
    //
    ////////////////////////////////////////////////////

    private static CornerstoneBooleanResult createFolder(string path, out ServerAPIResult result)
    {
        CornerstoneBooleanResult r = new CornerstoneBooleanResult();
        // The connection is fetched outside the try, so a failure to get it is not caught here.
        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection();
        result = null;
        try
        {
            FileSystem fs = c.CreateFileSystem();
            // The server's raw result is stored in the out parameter before CheckResult runs, so
            // the caller can still read the error code when CheckResult throws and the catch below
            // swallows it.
            result = fs.CreateFolder(c.SRTSession, path);
            // SR_E_ALREADYEXISTS is passed in CheckResult's code list together with the result;
            // directoryPathExists uses the same form for its not-found codes.
            CornerstoneResult.CheckResult(result, new int[] { (int)CornerstoneServerErrorCode.SR_E_ALREADYEXISTS });
        }
        catch (CornerstoneServerException ex)
        {
            // A CornerstoneServerException goes to the shared handler, any other exception is only
            // logged, and in both cases the method goes on to return r.
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            c.LogException(ex);
        }

        return r;
    }

    private static CornerstoneBooleanResult deleteFolder(string path, out int result)
    {
        CornerstoneBooleanResult r = new CornerstoneBooleanResult();
        // The flag starts as success and is set to false only when a general exception is caught;
        // if the shared handler returns normally after a CornerstoneServerException, the flag
        // stays true.
        r.BooleanValue = true;

        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection();

        // The out code stays 0 if anything fails before DeleteFolder returns.
        result = 0;
        try
        {
            FileSystem fs = c.CreateFileSystem();
            result = fs.DeleteFolder(c.SRTSession, path, (int)CornerstoneServerDeleteObjectMode.DeleteAll);
            // The code is stored in the out parameter before CheckResult, so a failing delete
            // still reports its server code to the caller.
            CornerstoneResult.CheckResult(result);
        }
        catch (CornerstoneServerException ex)
        {
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            r.BooleanValue = false;
            c.LogException(ex);
        }

        return r;
    }

    private static CornerstoneBooleanResult deleteFile(string path, out int result)
    {
        CornerstoneBooleanResult r = new CornerstoneBooleanResult();

        // This follows the same pattern as deleteFolder: the flag is true unless a non-Cornerstone
        // exception is caught, and the server code is handed back through the out parameter.
        r.BooleanValue = true;
        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection();

        result = 0;
        try
        {
            FileSystem fs = c.CreateFileSystem();
            result = fs.DeleteFile(c.SRTSession, path);

            // When CheckResult throws for a non-zero code, the out value already holds that code.
            CornerstoneResult.CheckResult(result);
        }
        catch (CornerstoneServerException ex)
        {
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            r.BooleanValue = false;
            c.LogException(ex);
        }

        return r;
    }

    private static CornerstonePathExistsResult directoryPathExists(string path)
    {
        CornerstonePathExistsResult r = new CornerstonePathExistsResult();
        // The default is PathDoesNotExist, so an error code, a swallowed exception or a record
        // flagged as deleted all report the path as missing. Filename keeps the caller's path as
        // given, before sanitizing.
        r.Value = CornerstonePathExistsResult.CornerstonePathExistsResultValue.PathDoesNotExist;
        r.Filename = path;

        // Backslashes are turned into forward slashes and doubled slashes are collapsed before the
        // lookup, so "a\b//c" is queried as "a/b/c".
        path = sanitizePath(path);
        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection();
        try
        {
            FileSystem fs = c.CreateFileSystem();
            IServerAPIResult result = fs.GetObjectProperties(c.SRTSession, path);
            // Only a successful properties call can mark the path as existing. Within it, a
            // deleted-flag column that converts to the string "1" still counts as missing.
            if (result.ErrorCode == 0)
            {
                DataRecord record = result.Result as DataRecord;
                object isDeletedObj = record[FXDB_CNAME_OBJECTISDELETED];
                if (record != null && isDeletedObj != null && Convert.ToString(isDeletedObj) == "1")
                    r.Value = CornerstonePathExistsResult.CornerstonePathExistsResultValue.PathDoesNotExist;
                else
                    r.Value = CornerstonePathExistsResult.CornerstonePathExistsResultValue.PathExists;
            }
            // The listed codes (find-first, bad path, file not found, list failed, other) are
            // handed to CheckResult together with the result, in the same form createFolder uses
            // for its already-exists code.
            CornerstoneResult.CheckResult(result, new int[] { SR_E_FINDFIRST, SR_E_BADPATH, SR_E_FILENOTFOUND, SR_E_FX_WEBUI_LIST_FAILED, SR_E_OTHER });
        }
        catch (CornerstoneServerException ex)
        {
            // Because errors are caught here, a failed lookup returns r with its PathDoesNotExist
            // default; directoryGetUniqueName relies on that value to stop looping.
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            c.LogException(ex);
        }
        return r;
    }

    private static String directoryGetUniqueName(String path)
    {
        string uniqueName = "";
        // Path.GetDirectoryName may return backslash separators, which is why the candidate is
        // passed through sanitizePath before each lookup.
        string basePath = Path.GetDirectoryName(path);
        string filename = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        // The counter starts at 1, so the caller's own name is not offered even if it is free. For
        // "/docs/report.pdf" the candidates are "/docs/report (1).pdf", then "/docs/report
        // (2).pdf", and so on.
        int uniqueCount = 1;
        // The loop ends only when directoryPathExists reports PathDoesNotExist. Errors also
        // produce that value, so a failing lookup ends the loop at the current candidate.
        while (true)
        {
            // The post-increment builds the candidate from the current count and then advances it
            // for the next pass.
            path = string.Format("{0}/{1} ({2}){3}", basePath, filename, uniqueCount++, extension);
            path = sanitizePath(path);
            CornerstonePathExistsResult exists = CornerstoneServer.directoryPathExists(path);
            if (exists.Value == CornerstonePathExistsResult.CornerstonePathExistsResultValue.PathDoesNotExist)
            {
                // Path.GetFileName keeps just "report (1).pdf" and drops the folder that was
                // probed.
                uniqueName = Path.GetFileName(path);
                break;
            }
        }
        return uniqueName;
    }

    private static string sanitizePath(string path)
    {
        // Each Replace scans left to right without overlap, so "a//b" becomes "a/b" but "a///b"
        // becomes "a//b", and only one doubled pair per run is collapsed.
        return path.Replace('\\', '/').Replace("//", "/");
    }

    private static string sanitizeDirectoryPath(string path)
    {
        // Appending a slash before sanitizing gives one trailing slash for inputs with zero or
        // one. "/docs" and "/docs/" both become "/docs/", and "/" stays "/".
        return sanitizePath(path + "/");
    }

    private static string createQuickLinkSearchPath(string path)
    {
        string returnPath = path;

        if (!returnPath.EndsWith("/")) returnPath += "/";

        // "*" is appended in two cases: when the quick-link authentication state is absent from
        // the session, or when it equals the authenticated marker and no ad-hoc marker is set. Any
        // other state, or an authenticated ad-hoc session, gets the bare folder path.
        if (HttpContext.Current.Session[SESSION_SERVER_QUICKLINK_VIEW_AUTHENTICATION_STATE] != null) 
        {

            if (HttpContext.Current.Session[SESSION_SERVER_QUICKLINK_VIEW_AUTHENTICATION_STATE] == CornerstoneServer.SESSION_SERVER_QUICKLINK_VIEW_AUTHENTICATED
                && HttpContext.Current.Session[SESSION_SERVER_QUICKLINK_VIEW_AUTHENTICATED_AD_HOC] == null)
            {

                returnPath += "*";
            }
        } 
        else 
        {
            returnPath += "*";
        }

        return returnPath;
    }

    ////////////////////////////////////////////////////
    //
    // Permissions
    //
    ////////////////////////////////////////////////////

    public static CornerstonePermissionsResult PermissionGetFilePermission(string path)
    {
        CornerstonePermissionsResult result = null;
        // The public lower-case permissionGetFilePermission below does the work; this wrapper only
        // returns its result.
        result = permissionGetFilePermission(path);
        return result;
    }


    public static bool PermissionCanListFiles(string permissions)
    {
        bool canList = false;
        // This is a pure check on the permission string, with no server call.
        canList = permissionCanListFiles(permissions);
        return canList;
    }

    ////////////////////////////////////////////////////
    //
    // File System
    //
    ////////////////////////////////////////////////////

    public static CornerstonePermissionsResult permissionGetFilePermission(string path)
    {
        // r.Permissions is assigned only after CheckResult accepts the code, so on any caught
        // error r comes back without permissions set here.
        CornerstonePermissionsResult r = new CornerstonePermissionsResult();

        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            FileSystem fs = c.CreateFileSystem();

            string permissions = "";

            // GetPermissions returns its error code and delivers the permission string through the
            // out parameter.
            int result = fs.GetPermissions(c.SRTSession, path, out permissions);
            // The string is sanitized before the code is checked, so SanitizePermissions also
            // receives whatever a failed call left in the out parameter.
            permissions = CornerstoneServerFileElement.SanitizePermissions(permissions);

            CornerstoneResult.CheckResult(result);

            r.Permissions = permissions;
        }
        catch (CornerstoneServerException ex)
        {
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            c.LogException(ex);
        }
        return r;
    }

    public static bool permissionCanListFiles(string permissions)
    {
        // Listing is allowed exactly when the sanitized string carries the List permission bit, as
        // tested by HasPermission.
        bool canList = CornerstoneServerFileElement.HasPermission(permissions, CornerstoneServerFileElementPermissionBit.List);
        return canList;
    }

    //
    // Streaming
    //

    public static bool StreamingDownloadFileContent(string path, List<string> paths)
    {
        bool result = false;
        // The worker writes the file straight into the current response; the returned flag only
        // tells whether a stream was opened and drained.
        result = streamingDownloadFileContent(path, paths);

        return result;
    }

    public static Stream StreamingGetFileStreamContent(HttpContext context, string path)
    {
        Stream result = null;
        // The returned stream is an in-memory copy of the whole file, or null when nothing could
        // be opened.
        result = streamingGetFileStreamContent(context, path);
        return result;
    }

    public static CornerstoneUploadResult StreamingQuickSendUploadFileContent(HttpContext context, HttpPostedFile file, System.Collections.Specialized.NameValueCollection collection)
    {
        CornerstoneUploadResult result = null;
        // This writes through the connection's quick-send session and does not catch exceptions,
        // so failures reach the caller.
        result = streamingQuickSendUploadFileContent(context, file, collection);
        return result;
    }

    public static CornerstoneUploadResult StreamingQuickSendCopyFileContent(HttpContext context, string path)
    {
        CornerstoneUploadResult result = null;
        // This copies an existing file of the logged-on user into the quick-send session under the
        // same file name.
        result = streamingQuickSendCopyFileContent(context, path);
        return result;
    }

    public static CornerstoneUploadResult StreamingDropZoneUploadFileContent(HttpContext context, HttpPostedFile file, System.Collections.Specialized.NameValueCollection collection)
    {
        CornerstoneUploadResult result = null;
        // The drop-zone upload uses the quick-send worker, so it writes through
        // SRTQuickSendSession exactly as StreamingQuickSendUploadFileContent does, not through the
        // logged-in chunk path.
        result = streamingQuickSendUploadFileContent(context, file, collection);
        return result;
    }

    public static CornerstoneUploadResult StreamingUploadFileContent(HttpContext context, HttpPostedFile file, System.Collections.Specialized.NameValueCollection collection)
    {
        CornerstoneUploadResult result = null;
        // The logged-in upload keeps an open stream in the session across chunks and catches its
        // own exceptions.
        result = streamingUploadFileContent(context, file, collection);
        return result;
    }

    /// <summary>
    /// This static extension-to-MIME cache is shared by all requests. It is filled from
    /// web.mimetypes.config on the first call that finds it empty.
    /// </summary>
    private static Dictionary<string, string> streamingMimeTypes = new Dictionary<string, string>();

    public static string StreamingGetMimeType(string path)
    {
        // This default is returned when the extension is unknown, the cache is empty or the path
        // does not resolve on the server.
        string result = "application/octet-stream";

        // If the config file is missing or has no keys, the cache stays empty and the file is
        // checked again on the next call.
        if (streamingMimeTypes.Count == 0)
        {
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
            String configFile = System.Web.Hosting.HostingEnvironment.MapPath("~/web.mimetypes.config");
            if (System.IO.File.Exists(configFile))
            {
                configMap.ExeConfigFilename = configFile;

                System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                AppSettingsSection appSettings = (AppSettingsSection)config.GetSection("appSettings");

                foreach (string key in appSettings.Settings.AllKeys)
                {
                    // Keys are stored exactly as written in appSettings. The lookup below uses a
                    // lowercased extension with its leading dot and the dictionary's default
                    // case-sensitive comparer, so entries must look like ".pdf" to match.
                    streamingMimeTypes[key] = appSettings.Settings[key].Value;
                }
            }
        }

        // The name comes from the server's object properties, not from the path text. A path whose
        // properties cannot be read therefore gets the octet-stream default even if its text has a
        // known extension.
        CornerstoneServerFileElement element = getCornerstoneFileElement(path);
        if (element != null)
        {
            // For an element named "Report.PDF", the extension looked up is ".pdf".
            string extension = Path.GetExtension(element.Name).ToLower();
            if (streamingMimeTypes.ContainsKey(extension)) result = streamingMimeTypes[extension];
        }

        return result;
    }

    // Private - file system stream
    //

    private static bool streamingDownloadFileContent(string path, List<string> paths)
    {
        bool result = false;

        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection();
        // Both DownloadItem and DownloadItems are cleared from the session at the start of each
        // download attempt, before any checks.
        HttpContext.Current.Session["DownloadItem"] = null;
        HttpContext.Current.Session["DownloadItems"] = null;

        // A one-element list is collapsed into path and the list is dropped, so a single selection
        // goes down the single-item route rather than the batch route.
        if (paths != null && paths.Count == 1)
        {
            path = paths[0];
            paths = null;
        }

        if (path != null && path.Contains("://"))
        {
            String qlt = path.Substring(0, path.IndexOf("://") + 3);;
            QuickLinkClearRecentFlag(qlt);
        }
        else if (paths != null)
        {
            foreach (String p in paths)
            {
                if (p != null && p.Contains("://"))
                {
                    String qlt = p.Substring(0, p.IndexOf("://") + 3);
                    QuickLinkClearRecentFlag(qlt);
                }
            }
        }

        try
        {
            // This is a second collapse for an empty path paired with a list that still holds one
            // entry.
            if (String.IsNullOrEmpty(path) && paths.Count == 1)
            {
                path = paths[0];
                paths.Clear();
            }

            if ((!String.IsNullOrEmpty(path)) || (paths.Count != 0))
            {
                ServerAPIResult r = null;
                FileSystem fs = c.CreateFileSystem();
                // Quick-link sessions open path directly as a read-only file. They skip the folder
                // check and the batch route.
                if (c.GetSessionIsQuickLink())
                {
                    r = fs.OpenFileStream(c.SRTSession, path, (int)CornerstoneServerOpenPermissions.ReadOnly, 0);
                }
                else
                {
                    if (!String.IsNullOrEmpty(path))
                    {
                        // Properties are fetched first to choose between a folder stream and a
                        // file stream. A path without properties throws
                        // CornerstoneServerInvalidServerStateException, which one of the outer
                        // catches then handles.
                        CornerstoneServerFileElement el = getCornerstoneFileElement(path);
                        if (el != null)
                        {
                            if ((el.Behavior & (int)CornerstoneServerFileElementBehavior.Folder) == (int)CornerstoneServerFileElementBehavior.Folder)
                                r = fs.OpenFolderStream(c.SRTSession, path);
                            else
                            {
                                c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: Opening " + path + " for downloading...");
                                r = fs.OpenFileStream(c.SRTSession, path, (int)CornerstoneServerOpenPermissions.ReadOnly, 0);
                                c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: Opening " + path + " for downloading, back from OpenFileStraeam, result.result=" + r.ErrorCode);
                            }
                        }
                        else
                        {
                            throw new CornerstoneServerInvalidServerStateException();
                        }
                    }
                    else
                    {
                        // Several items are joined with "|" into one argument, so
                        // ["/a.txt","/b.txt"] becomes "/a.txt|/b.txt", and they are opened as one
                        // batch stream.
                        string multiPath = string.Join("|", paths);
                        r = fs.OpenBatchStream(c.SRTSession, multiPath);
                    }
                }
                CornerstoneResult.CheckResult(r);
                // Nothing is written to the response unless the open gave code 0 and a non-null
                // SRTStream; otherwise result stays false.
                if (r.ErrorCode == 0)
                {
                    if (r.Result != null)
                    {
                        c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: ErrorCode was ok and Result ! NULL, so grabbing gthe stream");
                        SRTStream stream = r.Result as SRTStream;
                        if (stream != null)
                        {
                            c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: stream is NOT null, good, stream.name=" +
                                                                       stream.Name + ", Size=" + stream.Size);
                            // The response content type is taken from the session value
                            // DownloadMimeType, and a null value is replaced by an empty string.
                            HttpContext.Current.Response.ContentType = (string)HttpContext.Current.Session["DownloadMimeType"];

                            if (String.IsNullOrEmpty(HttpContext.Current.Response.ContentType))
                                HttpContext.Current.Response.ContentType = "";

                            String fileName = stream.Name;
                            String originalFileName = (String)HttpContext.Current.Session["DownloadOriginalFile"];
                            
                            c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: streamOriginalName=" + originalFileName);

                            if (String.IsNullOrEmpty(originalFileName))
                                originalFileName = "";
                            

                            // For quick-link sessions the download name is the session's
                            // DownloadOriginalFile rather than the stream name. That value may be
                            // empty after the fallback above.
                            if (c.GetSessionIsQuickLink())
                            {
                                fileName = originalFileName;
                            }

                            String extension = Path.GetExtension(fileName);
                            // A zero-size stream whose name has a .pgp extension is sent without
                            // ".pgp", so "data.pgp" downloads as "data".
                            if (Path.GetExtension(fileName).ToLower() == ".pgp" && stream.Size == 0)
                            {
                                fileName = fileName.Replace(".pgp", "");
                            }

                            ulong size = stream.Size;
                            String fileSize = size.ToString();

                            String contentDisposition = "";             // Add content disposition as if cd exists it overrides the shell executed file plugin/ext (else IE will open url in browser window)

                            String fixedFileName = fileName;
                            // The name is sent as an RFC 5987 filename* value. It is escaped with
                            // Uri.EscapeUriString, then apostrophes and commas are percent-encoded
                            // because EscapeUriString leaves them as they are, so "a b,c.txt"
                            // becomes "a%20b%2Cc.txt".
                            contentDisposition = "attachment; filename*=UTF-8''" + Uri.EscapeUriString(fixedFileName).Replace("'", "%27").Replace(",", "%2C");

                            HttpContext.Current.Response.AppendHeader("Content-Disposition", contentDisposition);

                            // Content-Length is added only for a non-zero size, so zero-size and
                            // batch streams that report 0 go out without a length.
                            if (size != 0)
                                HttpContext.Current.Response.AppendHeader("Content-Length", fileSize);

                            c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: contentDisposition=" + contentDisposition);

                            try
                            {
                                // This first flush sends the headers before any body bytes. If it
                                // fails, the failure is logged and the body loop still runs.
                                HttpContext.Current.Response.Flush();
                            }
                            catch
                            {
                                c.LogException("Response.Flush exception #1 in StreamContent");
                            }

                            int bufferSize = 16384000;  // 16mb ; this doesn't need to be 16k block sizes, can be any size, but bigger chunk sizes == better throughput
                            byte[] buffer = new byte[bufferSize];
                            // Offset starts at 1 only so the loop is entered. Inside the loop it
                            // holds the byte count of the last Read, and a count of 0 or less ends
                            // the loop.
                            int offset = 1;
                            int loopCount = 0;

                            try
                            {
                                c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: entering loop to download 4MB at a time");
                                if (buffer != null)
                                {
                                    // Client connection is checked before each read, so a
                                    // disconnected browser stops further reads from the server
                                    // stream.
                                    while (offset > 0 && HttpContext.Current.Response.IsClientConnected)
                                    {
                                        loopCount++;
                                        offset = stream.Read(buffer.Length, buffer);
                                        c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: loop, read bytes=" + offset + " LoopCount=" + loopCount);
                                        if (offset > 0)
                                        {
                                            // A full read sends the whole buffer. A short final
                                            // read copies just the bytes read into a new array,
                                            // because BinaryWrite writes the entire array it is
                                            // given; 100 bytes read sends a 100-byte array.
                                            if (offset == bufferSize)
                                            {
                                                HttpContext.Current.Response.BinaryWrite(buffer);
                                            }
                                            else
                                            {
                                                byte[] shortBuffer = new byte[offset];
                                                if (shortBuffer != null)
                                                {
                                                    Array.Copy(buffer, shortBuffer, offset);
                                                    HttpContext.Current.Response.BinaryWrite(shortBuffer);
                                                }
                                            }
                                            try
                                            {
                                                // Each chunk is flushed as soon as it is written, so
                                                // memory holds at most one buffer of unsent data.
                                                HttpContext.Current.Response.Flush();
                                            }
                                            catch (Exception ex)
                                            {
                                                c.LogException(ex);
                                                break; // Client may cancel down load
                                            }
                                        }
                                    }
                                    c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: exiting download loop, successful download!");
                                }
                            }
                            catch (Exception ex)
                            {
                                c.LogException(ex);
                            }

                            // The stream is closed and result is set to true once the read loop is
                            // left, whether it ended at end of data, on disconnect or after a
                            // logged exception.
                            stream.Close((int)CornerstoneServerCloseModifications.SaveModifications);
                            result = true;

                            c.SRTServer.SRLogMsg((int)SRLogType.Debug, "WebUI: CLosed stream; successful download!");
                        }
                    }
                }
            }
        }
        catch (CornerstoneServerException ex)
        {
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            c.LogException(ex);
        }
        finally
        {
        }

        return result;
    }

    private static Stream streamingGetFileStreamContent(HttpContext context, string path)
    {
        // ms stays null for an empty path, a failed open or a swallowed error. A successful open
        // whose result is not an SRTStream gives an empty MemoryStream.
        MemoryStream ms = null;

        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection(context);
        // The caller's context is set on the connection before any server call, and the disconnect
        // check below also uses it rather than HttpContext.Current.
        c.Context = context;
        try
        {
            if (!String.IsNullOrEmpty(path))
            {
                ServerAPIResult r = null;
                FileSystem fs = c.CreateFileSystem();
                if (c.GetSessionIsQuickLink())
                {
                    r = fs.OpenFileStream(c.SRTSession, path, (int)CornerstoneServerOpenPermissions.ReadOnly, 0);
                    CornerstoneResult.CheckResult(r);
                }
                else
                {
                    // The element lookup gets the same context, so it uses the connection obtained
                    // from that context.
                    CornerstoneServerFileElement el = getCornerstoneFileElement(path, context);
                    if (el != null)
                    {
                        if ((el.Behavior & (int)CornerstoneServerFileElementBehavior.Folder) == (int)CornerstoneServerFileElementBehavior.Folder)
                            r = fs.OpenFolderStream(c.SRTSession, path);
                        else
                            r = fs.OpenFileStream(c.SRTSession, path, (int)CornerstoneServerOpenPermissions.ReadOnly, 0);
                        CornerstoneResult.CheckResult(r);
                    }
                    else
                    {
                        throw new CornerstoneServerInvalidServerStateException();
                    }
                }
                    CornerstoneResult.CheckResult(r);
                    if (r.ErrorCode == 0)
                    {
                        if (r.Result != null)
                        {
                            ms = new MemoryStream();
                            SRTStream stream = r.Result as SRTStream;
                            if (stream != null)
                            {
                                // The file is read 64 KB at a time, and the whole file is
                                // accumulated in memory, so memory use grows with file size.
                                int bufferSize = 65536;
                                byte[] buffer = new byte[bufferSize];
                                int offset = 1;
                                try
                                {
                                    if (buffer != null)
                                    {
                                        // The loop stops at end of data or when the given
                                        // context's client disconnects; in the second case ms
                                        // holds only the bytes read so far.
                                        while (offset > 0 && context.Response.IsClientConnected)
                                        {
                                            offset = stream.Read(buffer.Length, buffer);
                                            if (offset > 0)
                                            {
                                                if (offset == bufferSize)
                                                {
                                                    ms.Write(buffer, 0, offset);
                                                }
                                                else
                                                {
                                                    byte[] shortBuffer = new byte[offset];
                                                    if (shortBuffer != null)
                                                    {
                                                        Array.Copy(buffer, shortBuffer, offset);
                                                        ms.Write(shortBuffer, 0, offset);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }
                                // Read errors inside the loop are swallowed by the empty catch,
                                // which leaves the partial copy in ms. The server stream is still
                                // closed on this line.
                                stream.Close((int)CornerstoneServerCloseModifications.SaveModifications);
                            }
                        }
                    }
            }
        }
        catch (CornerstoneServerException ex)
        {
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            c.LogException(ex);
        }
        finally
        {
        }

        // The MemoryStream is returned without being rewound, so its Position is at the end of the
        // copied data.
        return ms;
    }

    private static CornerstoneUploadResult streamingUploadFileContent(HttpContext context, HttpPostedFile file, System.Collections.Specialized.NameValueCollection collection)
    {
        SRTStream stream = null;

        CornerstoneUploadResult result = new CornerstoneUploadResult();
        // Everything after getting the connection runs inside the try, so format errors in the
        // chunk fields and stream errors are caught and logged here.
        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection(context);

        try
        {
            // Configure upload settings
            CornerstoneServer.CornerstoneServerStreamingUploadConfiguration config = configureStreamingUploadConfiguration(context, file, collection);

            // Get file InputStream
            System.IO.Stream in_ = file.InputStream;

            // Stream it
            FileSystem fs = c.CreateFileSystem();

            // KeepAlive so session doesn't expire during long upload 
            ServerAPIResult r = fs.KeepAlive(c.SRTSession);

            // The first chunk opens the target for Write with this chunk's length. Later chunks
            // either reopen it for Append when the session holds no stream, or take r from
            // fs.QuickLinkCreateDataRow() when it does.
            if (config.IsFirstChunk)
                r = fs.OpenFileStream(c.SRTSession, config.FullPath, (int)CornerstoneServerOpenPermissions.Write, in_.Length);
            else
            {
                if (context.Session["WebUi.Upload.Stream"] == null)
                    r = fs.OpenFileStream(c.SRTSession, config.FullPath, (int)CornerstoneServerOpenPermissions.Append, in_.Length);
                else
                    r = fs.QuickLinkCreateDataRow();
            }

            CornerstoneResult.CheckResult(r);
            // The block runs when the open succeeded, or for any non-first chunk whose session
            // already holds a stream, whatever r's code is.
            if (r.ErrorCode == 0 || (!config.IsFirstChunk && context.Session["WebUi.Upload.Stream"] != null))
            {
                // The first chunk takes its stream from the open result; later chunks take it from
                // the session key.
                if (config.IsFirstChunk) stream = r.Result as SRTStream;
                else stream = context.Session["WebUi.Upload.Stream"] as SRTStream;
                if (stream != null)
                {
                    // The stream is stored under "WebUi.Upload.Stream" so the next chunk request
                    // in the same session can keep writing to it.
                    context.Session["WebUi.Upload.Stream"] = stream;
                    byte[] buf = new byte[CORNER_UPLOAD_BUFFER_SIZE];

                    // Later chunks of a chunked upload seek to the end, so their bytes follow the
                    // earlier chunks.
                    if (config.IsChunked && !config.IsFirstChunk) stream.Seek(0, (uint)CornerstoneServerSeekPositions.End);

                    // The posted chunk is copied in CORNER_UPLOAD_BUFFER_SIZE pieces until the
                    // input is used up, a read returns nothing, or a write returns a non-zero
                    // code.
                    while ((in_.Position < in_.Length) && (r.ErrorCode == 0))
                    {
                        int bytesCount = in_.Read(buf, 0, CORNER_UPLOAD_BUFFER_SIZE);
                        if (bytesCount > 0)
                            r = stream.Write(buf, (ulong)bytesCount);
                        else
                        {
                            break;
                        }
                    }

                    // On a write failure, a readable message is set on SRTServer (quota and
                    // already-exists get fixed texts). The stream is closed with 1, the target
                    // file is deleted, and r is then passed to CheckResult.
                    if (r.ErrorCode != 0)
                    {
                        if (r.ErrorCode == (int)CornerstoneServerErrorCode.SR_E_QUOTAEXCEEDED)
                            c.SRTServer.SetLastError(r.ErrorCode, "Quota exceeded");
                        else if (r.ErrorCode == (int)CornerstoneServerErrorCode.SR_E_FILEALREADYEXISTS)
                            c.SRTServer.SetLastError(r.ErrorCode, "Can't create file");
                        else
                            c.SRTServer.SetLastError(r.ErrorCode, c.SRTServer.GetErrorMessage(r.ErrorCode));

                        stream.Close(1);
                        fs.DeleteFile(c.SRTSession, config.FullPath);

                        CornerstoneResult.CheckResult(r);
                    }

                    // Only the last chunk closes the stream and drops it from the session; earlier
                    // chunks leave it open for the next request.
                    if (config.IsLastChunk)
                    {
                        stream.Close(config.IsLastChunk ? 1 : 0);
                        context.Session.Remove("WebUi.Upload.Stream");
                        stream = null;
                    }
                }
                else context.Session.Remove("WebUi.Upload.Stream");

                in_.Close();

                // Success is reported whenever the open branch was taken, including the case where
                // no stream was found and the session key was removed instead.
                result.Value = CornerstoneUploadResult.CornerstoneUploadResultValue.UploadSucceeded;
                result.Name = config.Name;
            }
            else
            {
                // If the open fails, any cached stream is dropped from the session and the error
                // message is set before CheckResult sees the code.
                context.Session.Remove("WebUi.Upload.Stream");

                if (r.ErrorCode == (int) CornerstoneServerErrorCode.SR_E_QUOTAEXCEEDED) 
                    c.SRTServer.SetLastError(r.ErrorCode, "Quota exceeded");
                else if (r.ErrorCode == (int) CornerstoneServerErrorCode.SR_E_FILEALREADYEXISTS) 
                    c.SRTServer.SetLastError(r.ErrorCode, "Can't create file");
                else
                    c.SRTServer.SetLastError(r.ErrorCode, c.SRTServer.GetErrorMessage(r.ErrorCode));

                CornerstoneResult.CheckResult(r);

                result.Value = CornerstoneUploadResult.CornerstoneUploadResultValue.UploadFailed;
            }

            // After the last chunk, the session key is removed once more, outside both branches.
            if (config == null || config.IsLastChunk)
                context.Session.Remove("WebUi.Upload.Stream");
        }
        catch (CornerstoneServerException ex)
        {
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            c.LogException(ex);
        }
        finally
        {
        }

        return result;
    }



    private static CornerstoneUploadResult streamingQuickSendUploadFileContent(HttpContext context, HttpPostedFile file, System.Collections.Specialized.NameValueCollection collection)
    {
        CornerstoneUploadResult result = new CornerstoneUploadResult();

        // Unlike the logged-in upload, this method has no try/catch, so exceptions from
        // CheckResult, the chunk fields or the streams reach the caller. It keeps nothing in the
        // session, and each chunk reopens the file through the quick-send session.
        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection(context);

        // Configure upload settings
        CornerstoneServer.CornerstoneServerStreamingUploadConfiguration config = configureStreamingUploadConfiguration(context, file, collection);

        // Get file InputStream
        System.IO.Stream in_ = file.InputStream;

        // Stream it
        FileSystem fs = c.CreateFileSystem();

        ServerAPIResult r;

        // Open file for writing
        if (config.IsFirstChunk)
            r = fs.OpenFileStream(c.SRTQuickSendSession, config.FullPath, (int)CornerstoneServerOpenPermissions.Write, in_.Length);
        else
            r = fs.OpenFileStream(c.SRTQuickSendSession, config.FullPath, (int)CornerstoneServerOpenPermissions.Append, in_.Length);

        // CheckResult runs before the code test, so the error branch below only sets a message and
        // reports failure when CheckResult returns for a non-zero code.
        CornerstoneResult.CheckResult(r);

        if (r.ErrorCode == 0)
        {
            // Obtain stream
            SRTStream stream = r.Result as SRTStream;
            if (stream != null)
            {

                // Write to file
                byte[] buf = new byte[CORNER_UPLOAD_BUFFER_SIZE];

                // As in the logged-in upload, a non-first chunk seeks to the end so it appends to
                // the earlier ones.
                if (config.IsChunked && !config.IsFirstChunk) stream.Seek(0, (uint)CornerstoneServerSeekPositions.End);

                // The copy loop is the same as in the logged-in upload: it stops at end of input,
                // on an empty read or on a non-zero write code.
                while ((in_.Position < in_.Length) && (r.ErrorCode == 0))
                {
                    int bytesCount = in_.Read(buf, 0, CORNER_UPLOAD_BUFFER_SIZE);

                    if (bytesCount > 0)
                        r = stream.Write(buf, (ulong)bytesCount);
                    else
                    {
                        break;
                    }
                }

                if (r.ErrorCode != 0)
                {
                    if (r.ErrorCode == (int)CornerstoneServerErrorCode.SR_E_QUOTAEXCEEDED)
                        c.SRTServer.SetLastError(r.ErrorCode, "Quota exceeded");
                    else if (r.ErrorCode == (int)CornerstoneServerErrorCode.SR_E_FILEALREADYEXISTS)
                        c.SRTServer.SetLastError(r.ErrorCode, "Can't create file");
                    else
                        c.SRTServer.SetLastError(r.ErrorCode, c.SRTServer.GetErrorMessage(r.ErrorCode));

                    // As in the logged-in upload, the partial file is removed before the error is
                    // raised, here through the quick-send session that opened it.
                    stream.Close(1);
                    fs.DeleteFile(c.SRTQuickSendSession, config.FullPath);

                    CornerstoneResult.CheckResult(r);
                }

                // Close and commit
                stream.Close(config.IsLastChunk ? 1 : 0);
            }

            // The posted input stream is closed on success whether or not a stream was obtained,
            // and the result carries the configured file name.
            in_.Close();
            result.Value = CornerstoneUploadResult.CornerstoneUploadResultValue.UploadSucceeded;
            result.Name = config.Name;
        }
        else
        {
            // When the open fails, the same message mapping as the write-failure path is used
            // before the code is checked.
            if (r.ErrorCode == (int)CornerstoneServerErrorCode.SR_E_QUOTAEXCEEDED)
                c.SRTServer.SetLastError(r.ErrorCode, "Quota exceeded");
            else if (r.ErrorCode == (int)CornerstoneServerErrorCode.SR_E_FILEALREADYEXISTS)
                c.SRTServer.SetLastError(r.ErrorCode, "Can't create file");
            else
                c.SRTServer.SetLastError(r.ErrorCode, c.SRTServer.GetErrorMessage(r.ErrorCode));

            CornerstoneResult.CheckResult(r);

            result.Value = CornerstoneUploadResult.CornerstoneUploadResultValue.UploadFailed;
        }

        return result;
    }

    /// <summary>
    /// This class holds the per-request upload settings worked out from the form fields. Both
    /// upload workers read them to pick the target path and the open mode for each chunk.
    /// </summary>
    public class CornerstoneServerStreamingUploadConfiguration
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsFirstChunk { get; set; }
        public bool IsLastChunk { get; set; }
        public bool IsChunked { get; set; }
    }

    private static CornerstoneServerStreamingUploadConfiguration configureStreamingUploadConfiguration(HttpContext context, HttpPostedFile file, System.Collections.Specialized.NameValueCollection collection)
    {
        CornerstoneServerStreamingUploadConfiguration config = new CornerstoneServerStreamingUploadConfiguration();

        // A "name" form field takes priority over the posted file's own name. Path.GetFileName
        // strips any client-side folders from the posted name.
        config.Name = collection["name"];
        if (String.IsNullOrEmpty(config.Name))
            config.Name = Path.GetFileName(file.FileName);

        // The folder falls back from the "path" field to the session's CurRemoteDir and then to
        // the root "/".
        string folder = collection["path"];
        if (String.IsNullOrEmpty(folder))
            folder = context.Session["CurRemoteDir"] as string;
        if (String.IsNullOrEmpty(folder))
            folder = "/";
        // sanitizeDirectoryPath ensures one slash between folder and name, so "/docs" with "a.txt"
        // gives "/docs/a.txt".
        config.FullPath = sanitizeDirectoryPath(folder) + config.Name;

        // "chunk" is 0-based. A request without "chunks" is one whole chunk, first and last.
        int chunk = String.IsNullOrEmpty(collection["chunk"]) ? 0 : Convert.ToInt32(collection["chunk"]);
        // With chunks=3, chunk 0 is first, chunk 2 is last and chunk 1 is neither. A field that is
        // not a number makes Convert.ToInt32 throw FormatException.
        int chunks = String.IsNullOrEmpty(collection["chunks"]) ? 1 : Convert.ToInt32(collection["chunks"]);
        config.IsChunked = chunks > 1;
        config.IsFirstChunk = chunk == 0;
        config.IsLastChunk = chunk >= chunks - 1;

        return config;
    }

    private static CornerstoneServerFileElement getCornerstoneFileElement(string path, HttpContext context = null)
    {
        CornerstoneServerFileElement element = null;
        // The optional context is passed on, so callers outside a normal request, such as
        // streamingGetFileStreamContent, can still get a connection.
        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection(context);
        try
        {
            FileSystem fs = c.CreateFileSystem();
            IServerAPIResult result = fs.GetObjectProperties(c.SRTSession, path);
            // An element is built only for code 0 with a DataRecord result; any other outcome
            // returns null after the usual error handling.
            if (result.ErrorCode == 0 && result.Result is DataRecord)
                element = new CornerstoneServerFileElement(result.Result as DataRecord, context);
            CornerstoneResult.CheckResult(result);
        }
        catch (CornerstoneServerException ex)
        {
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            c.LogException(ex);
        }
        return element;
    }

    private static CornerstoneUploadResult streamingQuickSendCopyFileContent(HttpContext context, string path)
    {
        CornerstoneUploadResult result = new CornerstoneUploadResult();
        CornerstoneServerConnection c = CornerstoneServerConnection.GetCurrentConnection(context);
        try
        {
            FileSystem fs = c.CreateFileSystem();
            // The target name is only the file name, so "/docs/a.txt" is written as "a.txt" in the
            // quick-send session.
            string name = Path.GetFileName(path);

            // The logged-on user's file is read through SRTSession and written under its file
            // name into the quick-send session.
            ServerAPIResult r = fs.OpenFileStream(c.SRTSession, path, (int)CornerstoneServerOpenPermissions.ReadOnly, 0);
            CornerstoneResult.CheckResult(r);
            SRTStream source = r.Result as SRTStream;

            // The target is opened for writing with the source's size. If that open fails, the
            // source is closed before CheckResult sees the code.
            r = fs.OpenFileStream(c.SRTQuickSendSession, name, (int)CornerstoneServerOpenPermissions.Write, (long)source.Size);
            if (r.ErrorCode != 0)
                source.Close((int)CornerstoneServerCloseModifications.SaveModifications);
            CornerstoneResult.CheckResult(r);
            SRTStream target = r.Result as SRTStream;

            byte[] buf = new byte[CORNER_UPLOAD_BUFFER_SIZE];
            // The first block is read before the loop. Each pass then writes a block and reads the
            // next, ending on a zero-byte read or a write that returns a non-zero code.
            int bytesCount = source.Read(buf.Length, buf);
            while (bytesCount > 0 && r.ErrorCode == 0)
            {
                r = target.Write(buf, (ulong)bytesCount);
                bytesCount = source.Read(buf.Length, buf);
            }

            // Both streams are closed before r is checked, so a write failure releases them before
            // the partial target is deleted.
            source.Close((int)CornerstoneServerCloseModifications.SaveModifications);
            target.Close((int)CornerstoneServerCloseModifications.SaveModifications);

            // As in the quick-send upload, a failed write removes the partial file.
            if (r.ErrorCode != 0)
                fs.DeleteFile(c.SRTQuickSendSession, name);
            CornerstoneResult.CheckResult(r);

            // Success is set only after CheckResult has accepted the final code; on a caught error
            // result keeps its initial value.
            result.Value = CornerstoneUploadResult.CornerstoneUploadResultValue.UploadSucceeded;
            result.Name = name;
        }
        catch (CornerstoneServerException ex)
        {
            CornerstoneServerException.HandleCornerstoneException(ex);
        }
        catch (Exception ex)
        {
            c.LogException(ex);
        }
        return result;
    }
}
