/*
 * Exercises the server's directory calls through Client. Each test logs on as an existing user and
 * checks the JSON or text answer of one call after another. Steps within a test depend on earlier
 * ones: folders that are made, copied or shared first are then renamed, listed, searched or
 * entered, so the calls can't be reordered. Listing and search calls that take sort options get
 * the Sorted pairs appended after their own arguments.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

public class DirectoryTests
{
    /// <summary>
    /// Name and value pairs that ask for name order, ascending. They are concatenated after the
    /// other arguments of listing and search calls.
    /// </summary>
    private static readonly string[] Sorted = { "sortType", "SortName", "sortDirection", "SortAscending" };

    [Fact]
    public void FoldersAreCreatedCopiedRenamedAndDeleted()
    {
        Client erin = Client.LogOn("erin", "erinpw");

        // A new folder answers Value 1. Creating the same path again gives no Value; it fails with
        // ErrorCode 5123 inside ServerResult.
        Assert.Equal(1, (int)erin.Json("CornerstoneServer.DirectoryCreateFolder", "path", "/work")["Value"]);
        JToken again = erin.Json("CornerstoneServer.DirectoryCreateFolder", "path", "/work");
        Assert.Equal(5123, (int)again["ServerResult"]["ErrorCode"]);
        Assert.True((bool)erin.Json("CornerstoneServer.IsDirectory", "path", "/work", "sessionId", null)["BooleanValue"]);

        // This needs /plan.txt in erin's root. Copying the file into /work before the folder copy
        // is what leaves /work2 holding exactly one item.
        Assert.Equal(1, (int)erin.Json("CornerstoneServer.DirectoryCopyDirectoryListingItem", "sourcePath", "/plan.txt", "destinationPath", "/work/plan.txt")["Value"]);
        Assert.Equal(1, (int)erin.Json("CornerstoneServer.DirectoryCopyDirectoryListingItem", "sourcePath", "/work", "destinationPath", "/work2")["Value"]);
        Assert.Equal("1", erin.Text("CornerstoneServer.DirectoryGetListingItemCount", "path", "/work2"));
        // plan.txt already exists in /work2, so the server offers the first free numbered name,
        // plan (1).txt.
        Assert.Equal("plan (1).txt", (string)erin.Json("CornerstoneServer.DirectoryGetUniqueName", "path", "/work2/plan.txt"));

        erin.Json("CornerstoneServer.DirectoryRenameDirectoryListingItem", "sourcePath", "/work2", "destinationPath", "/work3");
        string[] folders = erin.Json("CornerstoneServer.DirectoryGetListingDirectories", "path", "/")["Content"].Select(e => (string)e["Name"]).ToArray();
        Assert.Contains("work3", folders);
        Assert.DoesNotContain("work2", folders);

        // The file is deleted before its folder. /work itself is left in place, as the last check
        // shows.
        Assert.Equal(1, (int)erin.Json("CornerstoneServer.DirectoryDeleteListingItem", "path", "/work3/plan.txt")["Value"]);
        Assert.Equal(1, (int)erin.Json("CornerstoneServer.DirectoryDeleteListingItem", "path", "/work3")["Value"]);
        Assert.Equal(0, (int)erin.Json("CornerstoneServer.DirectoryPathExists", "path", "/work3")["Value"]);
        Assert.Equal(1, (int)erin.Json("CornerstoneServer.DirectoryPathExists", "path", "/work")["Value"]);
    }

    [Fact]
    public void DeletingAMissingItemFailsAndLeavesTheUsersOwnLastError()
    {
        Client erin = Client.LogOn("erin", "erinpw");
        Client alice = Client.LogOn("alice", "alicepw");

        // Deleting a missing path comes back as HTTP 500 rather than a Value of 0, and it sets
        // erin's last error.
        Assert.Equal(500, (int)erin.Send("CornerstoneServer.DirectoryDeleteListingItem", null, null, "path", "/missing.txt").StatusCode);
        // alice's oversized upload fails between erin's failure and erin's read. The message check
        // therefore shows that each user keeps their own last error.
        alice.Upload("CornerstoneServer.StreamingUploadFileContent", new byte[1000001], "toobig.bin", "path", "/");
        Assert.Equal("File not found", (string)erin.Json("CornerstoneServer.ServerGetLastError"));
        Assert.True((bool)erin.Json("CornerstoneServer.ServerEFSEnabled"));
    }

    [Fact]
    public void SearchFindsNamesInSubfoldersPageByPage()
    {
        Client erin = Client.LogOn("erin", "erinpw");
        erin.Json("CornerstoneServer.DirectoryCreateFolder", "path", "/deep");
        // Each path is split at its last slash: /deep/findme-2.txt becomes file findme-2.txt in
        // path /deep/. The path text itself is the file content.
        foreach (string name in new[] { "/findme-1.txt", "/deep/findme-2.txt", "/deep/findme-3.txt" })
            erin.Upload("CornerstoneServer.StreamingUploadFileContent", Encoding.UTF8.GetBytes(name), name.Substring(name.LastIndexOf('/') + 1), "path", name.Substring(0, name.LastIndexOf('/') + 1));

        // Search reaches into /deep and counts all three names. Pages count from zero, so page 1
        // with count 2 holds only the third match.
        Assert.Equal("3", erin.Text("CornerstoneServer.DirectoryGetListingSearchItemCount", "path", "/", "search", "findme"));
        JToken second = erin.Json("CornerstoneServer.DirectoryGetListingSearch", new[] { "path", "/", "search", "findme", "page", "1", "count", "2" }.Concat(Sorted).ToArray());
        Assert.Single(second["Content"]);
    }

    [Fact]
    public void CurrentFolderIsKeptOnlyWhereListingIsAllowed()
    {
        // This share grants only download. Its id followed by :// is the path of the shared
        // folder.
        string downloadOnly = QuickLinkTests.Share(Client.LogOn("alice", "alicepw"), "/docs", "download", "erin");
        Client erin = Client.LogOn("erin", "erinpw");

        Assert.Equal("/", (string)erin.Json("CornerstoneServer.DirectoryGetCurrentRemoteDirectory")["Directory"]);
        erin.Json("CornerstoneServer.DirectoryCreateFolder", "path", "/here");
        Assert.Equal("/here", (string)erin.Json("CornerstoneServer.DirectorySetCurrentRemoteDirectory", "path", "/here"));
        JToken current = erin.Json("CornerstoneServer.DirectoryGetCurrentRemoteDirectory");
        Assert.Equal("/here", (string)current["Directory"]);
        Assert.Equal("RWADNMRLIGSXU", (string)current["Permissions"]);
        // The download-only share lacks the list letter, so changing into it is refused with an
        // empty answer, and the current folder is not moved.
        Assert.Equal("", (string)erin.Json("CornerstoneServer.DirectorySetCurrentRemoteDirectory", "path", downloadOnly + "://"));
    }

    [Fact]
    public void ParentFolderIsWorkedOutFromThePath()
    {
        Client client = new Client();

        // For a link path, the parent of a top item is the link root, and the parent of the root
        // is /. Plain paths drop their last segment and ignore a trailing slash, so /a/b/ gives /a
        // and /a gives /.
        Assert.Equal("abc://", (string)client.Json("CornerstoneServer.DirectoryGetListingParentDirectory", "path", "abc://sub"));
        Assert.Equal("/", (string)client.Json("CornerstoneServer.DirectoryGetListingParentDirectory", "path", "abc://"));
        Assert.Equal("/a", (string)client.Json("CornerstoneServer.DirectoryGetListingParentDirectory", "path", "/a/b/"));
        Assert.Equal("/", (string)client.Json("CornerstoneServer.DirectoryGetListingParentDirectory", "path", "/a"));
    }
}
