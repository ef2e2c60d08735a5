/*
 * Small types shared across the portal. Most enums hold the numbers the file server takes, cast to
 * int. For example, the listing filter Folders is implicitly 0, while the file-system filter
 * FoldersOnly is 1. There is also a user lookup pair and an email check.
 */
using System;
using System.Net.Mail;

// Values the file server takes for these, cast to int (or uint for a seek position).
public enum CornerstoneServerSortType { None = 0, SortName = 1 }
public enum CornerstoneServerSortDirection { None = 0, SortAscending = 1 }
public enum CornerstoneServerListingFilter { Folders }
public enum CornerstoneServerFSListFilter { FoldersOnly = 1 }
public enum CornerstoneServerFSListCountOptions { AllItems = 0 }
public enum CornerstoneServerDeleteObjectMode { DeleteAll = 1 }
public enum CornerstoneServerOpenPermissions { ReadOnly = 0, Write = 1, Append = 2 }
public enum CornerstoneServerSeekPositions { End = 2 }
public enum CornerstoneServerCloseModifications { SaveModifications = 1 }
public enum CornerstoneServerFileAttributes { IsDirectory = 0x10 }
public enum CornerstoneServerErrorCode { SR_E_ALREADYEXISTS = 5123, SR_E_FILEALREADYEXISTS = 5124, SR_E_QUOTAEXCEEDED = 5125 }

/// <summary>
/// Indexes into CornerstoneServerFileElement.PermissionList ("RWADNMRLIGSXU").
/// </summary>
public enum CornerstoneServerFileElementPermissionBit { Read = 0, List = 7, Share = 10 }

/// <summary>
/// Matches CornerstoneServerFileElement.folderBehavior.
/// </summary>
public enum CornerstoneServerFileElementBehavior { Folder = 0x01 }

public class CornerstoneUserLookup
{
    public string UserId { get; set; }
    public string Username { get; set; }
}

public class CornerstoneServerEmailValidator
{
    public bool IsValidEmail(string email)
    {
        try
        {
            return new MailAddress(email).Address == email;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
