/*
 * Models one entry of a file listing, built either from a local FileSystemInfo or from a
 * DataRecord row, and exposes its name, type, readable size, dates, permissions and sharing ids as
 * properties. The constructors fill fields through the properties, mark folders by OR-ing
 * folderBehavior into behaviors, and log any exception through the current connection, which can
 * leave the object partly filled. The row constructors end by padding and upper-casing the
 * permission string. Static helpers format byte counts, turn row date values of several encodings
 * into strings, and read or change single letters of the positional permission string against
 * PermissionList.
 */
using System;
using System.IO;
using SRT.Titan.Interop;
using System.Web;
using System.Globalization;
using System.Web.UI;

public class CornerstoneServerFileElement 
{

    /// <summary>
    /// Bit tested in the row's Attributes value to tell folders from files.
    /// </summary>
    public const int FolderAttribute = 0x10;

    private string name;
    private string type;
    private string path;
    private string displaySize;
    private string modifiedAt;
    private string createdAt;
    private string lastAccessed;
    private string permissions;
    /// <summary>
    /// Stays empty unless a ticketdate column value is present.
    /// </summary>
    private string shareDate = "";

    private int attributes;

    /// <summary>
    /// 254 is 0xFE: every flag from addBehavior through moveBehavior is set and folderBehavior is
    /// clear. Folder constructors OR in 0x01, giving 255, and nothing in this class clears a bit.
    /// </summary>
    private int behaviors = 254;
    private long byteSize;
    /// <summary>
    /// Flags combined in behaviors and exposed read-only through Behavior.
    /// </summary>
    public const int folderBehavior = 0x01;
    public const int addBehavior = 0x02;
    public const int deleteBehavior = 0x04;
    public const int listBehavior = 0x08;
    public const int downloadBehavior = 0x10;
    public const int uploadBehavior = 0x20;
    public const int renameBehavior = 0x40;
    public const int moveBehavior = 0x80;

    /// <summary>
    /// This initializer runs before every constructor body, so Owner starts as the GlobalOwnerMe
    /// resource text in all cases.
    /// </summary>
    private string owner = HttpContext.GetGlobalResourceObject("GlobalResources", "GlobalOwnerMe").ToString();
    private string quickLinkUNC = "";
    private string objectGUID = "";
    private string ticketId = "";
    private string quickSendId = "";
    private string dropZoneForm = "";
    private bool isRecent = false;
    private bool isVirtual = false;
    private bool invalidServerState = false;
    private bool isAvailable = true;
    private string displayName = "";

    /// <summary>
    /// Holds the letter expected at each position of a permission string. HasPermission and
    /// SetPermission index it by the enum value, so enum values must stay below its 13 letters, the
    /// same length SanitizePermissions pads to.
    /// </summary>
    public static string PermissionList = "RWADNMRLIGSXU";

    public CornerstoneServerFileElement()
    {
    }

    /// <summary>
    /// Only a FileInfo gets a size, and it is written straight to Size, so ByteSize stays 0.
    /// ModifiedAt uses the default DateTime ToString instead of ConvertAODateToString, and
    /// Permissions is not set here.
    /// </summary>
    public CornerstoneServerFileElement(FileSystemInfo fileSystemInfo)
    {
        // Fetched before the try so that failures inside it can be logged through this connection.
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            if ((fileSystemInfo.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                Type = "Folder";
                behaviors |= folderBehavior;
            }
            else
            {
                FileInfo file = (fileSystemInfo as FileInfo);
                if (file != null)
                {
                    Size = CornerstoneServerFileElement.ConvertBytesToReadable(file.Length);
                    Type = "File";
                }
            }
            Name = fileSystemInfo.Name;
            ModifiedAt = fileSystemInfo.LastWriteTime.ToString();
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }
    }

    /// <summary>
    /// The optional context is handed to GetCurrentConnection; the rest mirrors the other row
    /// constructors, with no Path set.
    /// </summary>
    public CornerstoneServerFileElement(DataRecord dataRow, HttpContext context = null)
    {
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection(context);

        try
        {
            Name = Convert.ToString(dataRow["Name"]);

            // A row with a non-empty ticketid takes its permissions from qlperms; otherwise it
            // takes them from the Permissions column.
            if (Convert.ToString(dataRow["ticketid"]) != "")
                Permissions = Convert.ToString(dataRow["qlperms"]);
            else
                Permissions = Convert.ToString(dataRow["Permissions"]);

            ModifiedAt = ConvertAODateToString(dataRow["ftModifiedUTC"]);
            CreatedAt = ConvertAODateToString(dataRow["ftCreateedUTC"]);
            LastAccessed = ConvertAODateToString(dataRow["ftAccessedUTC"]);
            // Only the text "1" counts as virtual, and a null column leaves IsVirtual false.
            if(dataRow["obIsVirt"] != null)
            {
                IsVirtual = Convert.ToString(dataRow["obIsVirt"]) == "1" ? true : false;
            }
            
            attributes = Convert.ToInt32(dataRow["Attributes"]);
            if ((attributes & FolderAttribute) == FolderAttribute)
            {
                Type = "Folder";
                behaviors |= folderBehavior;
            }
            else
            {
                Type = "File";
                // The ByteSize setter also fills Size with the readable form.
                ByteSize = Convert.ToInt64(dataRow["FileSize"]);
            }
            // A row with no creation time marks the entry unavailable.
            if(dataRow["ftCreateedUTC"] == null || String.IsNullOrEmpty(Convert.ToString(dataRow["ftCreateedUTC"])))
            {
                IsAvailable = false;
            }

            if(dataRow["ticketname"] != null && !String.IsNullOrEmpty(Convert.ToString(dataRow["ticketname"])))
            {
                // ticketname is stored URL-encoded in the row and decoded for display.
                DisplayName = HttpUtility.UrlDecode( Convert.ToString(dataRow["ticketname"]));
            }
            
            // Runs last, so if any earlier step throws, it is skipped and Permissions may stay
            // short or not upper-cased.
            Permissions = SanitizePermissions(Permissions);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }
    }


    /// <summary>
    /// Builds a quick-link entry. At the root of the link, Path is the link's UNC; deeper down it
    /// is location plus Name, so "docs" and "a.txt" give "docs/a.txt".
    /// </summary>
    public CornerstoneServerFileElement(DataRecord dataRow, string location, string quickLinkUNC, string ticketId, string permissions)
    {
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            Name = Convert.ToString(dataRow["Name"]);

            if (Convert.ToString(dataRow["ticketid"]) != "")
                Permissions = Convert.ToString(dataRow["qlperms"]);
            else
                Permissions = Convert.ToString(dataRow["Permissions"]);

            ModifiedAt = ConvertAODateToString(dataRow["ftModifiedUTC"]);
            CreatedAt = ConvertAODateToString(dataRow["ftCreateedUTC"]);
            LastAccessed = ConvertAODateToString(dataRow["ftAccessedUTC"]);
            if(dataRow["obIsVirt"] != null)
            {
                IsVirtual = Convert.ToString(dataRow["obIsVirt"]) == "1" ? true : false;
            }
            if (!String.IsNullOrEmpty(Convert.ToString(dataRow["ticketdate"])))
            {
                // ticketdate is parsed with the current culture and written back with the default
                // DateTime format.
                ShareDate = DateTime.Parse(Convert.ToString(dataRow["ticketdate"])).ToString();
            }
            attributes = Convert.ToInt32(dataRow["Attributes"]);
            if ((attributes & FolderAttribute) == FolderAttribute)
            {
                Type = "Folder";
                behaviors |= folderBehavior;
            }
            else
            {
                Type = "File";
                ByteSize = Convert.ToInt64(dataRow["FileSize"]);
            }

            this.quickLinkUNC = quickLinkUNC;
            this.ticketId = ticketId;
            // An empty location becomes "/" here, so it is treated as the root and Path falls to
            // quickLinkUNC.
            if (!location.EndsWith("/")) location += "/";
            if (location == "/")
                Path = quickLinkUNC;
            else
                Path = string.Format("{0}{1}", location, Name);
            
            Permissions = SanitizePermissions(Permissions);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }
    }

    /// <summary>
    /// Builds a quick-send entry; unlike the other row constructors, it always takes permissions
    /// from the Permissions column.
    /// </summary>
    public CornerstoneServerFileElement(DataRecord dataRow, string location, string quickSendId, string permissions)
    {
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            Name = Convert.ToString(dataRow["Name"]);
            Permissions = Convert.ToString(dataRow["Permissions"]);
            ModifiedAt = ConvertAODateToString(dataRow["ftModifiedUTC"]);
            CreatedAt = ConvertAODateToString(dataRow["ftCreateedUTC"]);
            LastAccessed = ConvertAODateToString(dataRow["ftAccessedUTC"]);
            if (dataRow["obIsVirt"] != null)
            {
                IsVirtual = Convert.ToString(dataRow["obIsVirt"]) == "1" ? true : false;
            }
            if (!String.IsNullOrEmpty(Convert.ToString(dataRow["ticketdate"])))
            {
                ShareDate = DateTime.Parse(Convert.ToString(dataRow["ticketdate"])).ToString();
            }
            attributes = Convert.ToInt32(dataRow["Attributes"]);
            if ((attributes & FolderAttribute) == FolderAttribute)
            {
                Type = "Folder";
                behaviors |= folderBehavior;
            }
            else
            {
                Type = "File";
                ByteSize = Convert.ToInt64(dataRow["FileSize"]);
            }

            // Stores the quick-send id passed in by the caller.
            this.quickSendId = quickSendId;
            if (!location.EndsWith("/")) location += "/";
            if (location == "/")
                Path = quickLinkUNC;
            else
                Path = string.Format("{0}{1}", location, Name);

            Permissions = SanitizePermissions(Permissions);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }
    }

    /// <summary>
    /// Builds a general listing entry. Path is always location plus Name, and objectguid and
    /// ticketname are copied only when present and non-empty.
    /// </summary>
    public CornerstoneServerFileElement(DataRecord dataRow, string location)
    {
        CornerstoneServerConnection connection = CornerstoneServerConnection.GetCurrentConnection();

        try
        {
            Name = Convert.ToString(dataRow["Name"]);

            if (Convert.ToString(dataRow["ticketid"]) != "")
                Permissions = Convert.ToString(dataRow["qlperms"]);
            else
                Permissions = Convert.ToString(dataRow["Permissions"]);

            ModifiedAt = ConvertAODateToString(dataRow["ftModifiedUTC"]);
            CreatedAt = ConvertAODateToString(dataRow["ftCreateedUTC"]);
            LastAccessed = ConvertAODateToString(dataRow["ftAccessedUTC"]);
            if (dataRow["obIsVirt"] != null)
            {
                IsVirtual = Convert.ToString(dataRow["obIsVirt"]) == "1" ? true : false;
            }
            
            attributes = Convert.ToInt32(dataRow["Attributes"]);
            if ((attributes & FolderAttribute) == FolderAttribute)
            {
                Type = "Folder";
                behaviors |= folderBehavior;
            }
            else
            {
                Type = "File";
                // A bad or missing FileSize falls back to 0 here instead of aborting the rest of
                // the row.
                try
                {                
                    ByteSize = Convert.ToInt64(dataRow["FileSize"]);
                }catch(Exception)
                {
                    this.ByteSize = 0;
                }
            }

            if (!location.EndsWith("/")) location += "/";
            Path = location + Name;

            if (dataRow["objectguid"] != null && !String.IsNullOrEmpty(Convert.ToString(dataRow["objectguid"])))
            {
                ObjectGUID = Convert.ToString(dataRow["objectguid"]);
            }
            if (dataRow["ticketname"] != null && !String.IsNullOrEmpty(Convert.ToString(dataRow["ticketname"])))
            {
                DisplayName = HttpUtility.UrlDecode(Convert.ToString(dataRow["ticketname"]));
            }

            Permissions = SanitizePermissions(Permissions);
        }
        catch (Exception ex)
        {
            connection.LogException(ex);
        }
    }

    /// <summary>
    /// Steps down by 1000, not 1024, and stops at TB. For example, 1,536,000 becomes 1.536 MB and
    /// prints "1.54 MB"; 45,600 prints "45.6 KB"; 999,999 stays 999.999 KB and the "0" format
    /// rounds it to "1000 KB". Negative values skip the loop and take the first branch, and the
    /// decimal separator follows the current culture.
    /// </summary>
    public static string ConvertBytesToReadable(long sizeInBytes)
    {
        string returnString = "";
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        int index = 0;
        double normalizedSize = sizeInBytes;
        while ( normalizedSize >= 1000 && index + 1 < suffix.Length)
        {
            index += 1;
            normalizedSize = normalizedSize / 1000;
        }

        if      (normalizedSize < 10)   returnString = string.Format("{0:0.##} {1}", normalizedSize, suffix[index]);
        else if (normalizedSize < 100)  returnString = string.Format("{0:0.#} {1}", normalizedSize, suffix[index]);
        else                            returnString = string.Format("{0:0} {1}", normalizedSize, suffix[index]);
        
        return returnString;
    }

    /// <summary>
    /// True only when the letter at the enum's position equals PermissionList's letter at that same
    /// position. A '-' or any other letter gives false, and so does a string too short to reach
    /// that position. The comparison is case-sensitive, which is why SanitizePermissions
    /// upper-cases.
    /// </summary>
    public static bool HasPermission( string permissions, CornerstoneServerFileElementPermissionBit permissionBit)
    {
        int permissionIndex = (int)permissionBit;
        if (permissionIndex >= permissions.Length) return false;
        char permission = permissions[permissionIndex];
        return ( PermissionList[permissionIndex].Equals(permission) );
    }

    public static string SetPermission(string permissions, CornerstoneServerFileElementPermissionBit permissionBit)
    {
        int permissionIndex = (int)permissionBit;
        // if we are setting a value outside the current permission string we need to pad it to match the index
        if (permissionIndex >= permissions.Length) permissions = permissions.PadRight(permissionIndex + 1, '-');
        // get the letter value for the permission bit
        char permission = PermissionList[permissionIndex];
        // convert permission string to array for easy modify
        char[] permissionArr = permissions.ToCharArray();
        // set the permission bit
        permissionArr[permissionIndex] = permission;
        // return string value of permission array
        return new string(permissionArr);
    }

    /// <summary>
    /// Writes '-' at the bit's position in a new string and leaves the other positions unchanged.
    /// </summary>
    public static string ClearPermission(string permissions, CornerstoneServerFileElementPermissionBit permissionBit)
    {
        int permissionIndex = (int)permissionBit;
        // dont need to clear anything if the permission string is smaller than the permission we want to clear
        if (permissionIndex >= permissions.Length ) return permissions;
        // convert permission string to array for easy modify
        char[] permissionArr = permissions.ToCharArray();
        // clear the permission bit
        permissionArr[permissionIndex] = '-';
        // return string value of permission array
        return new string(permissionArr);
    }

    /// <summary>
    /// Pads to at least 13 characters and upper-cases, so "rw" becomes "RW-----------". Longer
    /// strings keep their length.
    /// </summary>
    public static string SanitizePermissions(string permissions)
    {
        // ensure our permission list is of appropriate length
        while( permissions.Length < 13) {
            permissions += "-";
        }
        // make sure we have no havings but uppercase values since we are doing comparing
        permissions = permissions.ToUpper();

        return permissions;
    }

    /// <summary>
    /// Returns formats that differ by input. An integer string is read as a Windows file time and
    /// printed in en-US style with " GMT". A decimal number is read as an OLE Automation date and
    /// printed as "yyyy-MM-dd HH:mm:ss". Other text goes through DateTime.Parse and local-to-UTC
    /// conversion and is printed in the sortable "s" format, and null or empty gives a fixed epoch
    /// value.
    /// </summary>
    public static string ConvertAODateToString( object date)
    {
        string strDate = "";

        try
        {
            string datetime = Convert.ToString(date);

            if (date != null && !String.IsNullOrEmpty(datetime))
            {
                // Text with no '.' goes to the file-time path, so a date string with no dot fails
                // Convert.ToUInt64 and lands in the catch below.
                if (!datetime.Contains("."))
                {
                    // if we are going to parse a non doubled value, we should assume it's a long that's set to file time.
                    ulong fileTime = Convert.ToUInt64(datetime);
                    strDate = DateTime.FromFileTimeUtc((long)fileTime).ToString("MMM-dd-yyyy hh:mm tt", new CultureInfo("en-US")) + " GMT";
                    return strDate;
                }
                
                // values localized with a comma decimal separator
                string dtn = datetime.Replace(',', '.');
                // dtn has commas turned into dots, so a value written as 12,5 is read as 12.5.
                if (IsDateNumber((dtn)))
                {
                    DateTime dp = DateTime.FromOADate(Convert.ToDouble(dtn));
                    strDate = dp.ToString("s").Replace("T", " ");
                }
                else
                {

                    // Parses the original value, not dtn, using the installed UI culture; a
                    // DateTime with no kind is taken as local before the UTC conversion.
                    DateTime dt = TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse(Convert.ToString(date), System.Globalization.CultureInfo.InstalledUICulture));
                    strDate = dt.ToString("s");
                }
            }
            else
            {
                // A DateTime built with no kind is treated as local time, so this fallback shifts
                // by the server's offset from UTC.
                DateTime dt = TimeZoneInfo.ConvertTimeToUtc(new DateTime(1970, 01, 01));
                strDate = dt.ToString("s");
            }
        }
        catch (Exception)
        {
            // The whole-number part before '.' is added as days to the OLE Automation base date
            // and formatted with the current culture, and that becomes the returned string. Input
            // with no '.' throws when dt_a[1] is read and falls through to the fixed string below.
            ulong xx = 0;

            try
            {
                string dts = "";
                string dt_s = "";
                int ip = 0;
           
                dts = date.ToString();
                string[] dt_a = dts.Split('.');

                DateTime dt = new DateTime(1899, 12, 30);
                dt = dt.AddDays(Convert.ToDouble(dt_a[0]));
                DateTime dt_1 = dt.AddTicks(Convert.ToInt64(dt_a[1]));
                strDate = dt_1.ToString("MMM-dd-yyyy hh:mm tt", new CultureInfo("en-US"));

                if(dts.Length>0)
                ip = dts.IndexOf('.');
                if(ip>=0)
                    dt_s = dts.Substring(0, ip);
                xx = Convert.ToUInt64(dt_s); //to get back the date time value.                

                dt = new DateTime(1899, 12, 30);
                dt = dt.AddDays(xx);
                strDate = dt.ToString("MMM-dd-yyyy hh:mm tt");
             }
            catch (Exception)
            {
                // This last-resort fixed string has a different layout from every other path.
                strDate = "01/01/1970 00:00:00";
            }
        }

        return strDate;
    }

    public static bool IsDateNumber(object date)
    {
        double number;
        // AllowDecimalPoint alone rejects a sign, whitespace, thousands separators and exponents,
        // so negative values go to the DateTime.Parse path instead.
        if (Double.TryParse(Convert.ToString(date), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out number ))
            return true;
        else
            return false;
    }

    #region Getter and Setters
    /// <summary>
    /// Setting ByteSize keeps Size in step, but setting Size does not update ByteSize.
    /// </summary>
    public long ByteSize
    {
        get { return byteSize;  }
        set 
        { 
            byteSize = value; 
            displaySize = CornerstoneServerFileElement.ConvertBytesToReadable(byteSize); 
        }
    }
    /// <summary>
    /// Read-only: behaviors changes only inside the constructors.
    /// </summary>
    public int Behavior
    {
        get { return behaviors; }
    }
    public string Path
    {
        get { return path; }
        set { path = value; }
    }
    public string Name
    {
        get { return name; }
        set { name = value; }
    }
    public string Type
    {
        get { return type; }
        set { type = value; }
    }
    public string Size
    {
        get { return displaySize; }
        set { displaySize = value; }
    }
    public string ModifiedAt
    {
        get { return modifiedAt; }
        set { modifiedAt = value; }
    }
    public string CreatedAt
    {
        get { return createdAt; }
        set { createdAt = value; }
    }
    public string LastAccessed
    {
        get { return lastAccessed; }
        set { lastAccessed = value; }
    }
    public string ShareDate
    {
        get { return shareDate; }
        set { shareDate = value; }
    }
    /// <summary>
    /// The setter does no sanitizing; HasPermission expects the padded, upper-cased form that the
    /// row constructors produce.
    /// </summary>
    public string Permissions
    {
        get { return permissions; }
        set { permissions = value; }
    }
    public string Owner
    {
        get { return owner;}
        set { owner = value; }
    }
    public string ObjectGUID
    {
        get { return objectGUID; }
        set { objectGUID = value; }
    }
    public string TicketId
    {
        get { return ticketId; }
        set { ticketId = value; }
    }
    public string QuickLinkUNC
    {
        get { return quickLinkUNC; }
        set { quickLinkUNC = value; }
    }
    public string QuickSendId
    {
        get { return quickSendId; }
        set { quickSendId = value; }
    }
    public string DropZoneForm
    {
        get { return dropZoneForm; }
        set { dropZoneForm = value; }
    }
    public bool IsRecent
    {
        get { return isRecent; }
        set { isRecent = value;  }
    }

    public bool IsVirtual
    {
        get { return isVirtual; }
        set { isVirtual = value; }
    }

    public bool InvalidServerState
    {
        get { return invalidServerState; }
        set { invalidServerState = value; }
    }
    public bool IsAvailable
    {
        get { return isAvailable; }
        set { isAvailable = value; }
    }

    public string DisplayName
    {
        get { return displayName; }
        set { displayName = value; }
    }
    #endregion

}
