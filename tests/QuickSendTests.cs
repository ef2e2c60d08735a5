/*
 * Tests quick sends: files are gathered in the owner's quick-send session and then sent to erin as
 * one item. That item is listed, resolved, changed, downloaded, opened with a password, and
 * deleted. The send helper must run after the files are added, because create sends whatever the
 * session holds at that moment.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

public class QuickSendTests
{
    private static readonly string[] Sorted = { "sortType", "SortName", "sortDirection", "SortAscending" };

    /// <summary>
    /// Sends what the owner's quick-send session holds and returns the new quick send's id.
    /// </summary>
    private static string send(Client owner, string subject, string password = "")
    {
        // Sends to erin only, with no cc or bcc, no expiry, and an optional password.
        JToken created = owner.Json("CornerstoneServer.QuickSendCreate", "toUsers", "erin", "ccUsers", "", "bccUsers", "", "subject", subject,
            "message", "m", "permissions", "view|download", "expireyType", "0", "expireyInfo", "", "password", password);
        // Unlike most calls, quick-send create reports success as Value 0.
        Assert.Equal(0, (int)created["Value"]);
        // The create answer doesn't contain the id, so it is found by subject among up to 100 of
        // the owner's quick links. Subjects must be unique, or Single throws.
        JToken listing = owner.Json("CornerstoneServer.DirectoryGetListingUserQuickLinks", new[] { "path", "/", "count", "100" }.Concat(Sorted).ToArray());
        return (string)listing["Content"].Single(e => (string)e["DisplayName"] == subject)["QuickSendId"];
    }

    [Fact]
    public void QuickSendOfUploadedAndCopiedFilesCanBeListedChangedResolvedAndDeleted()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        // Three ways into the session: a plain upload, a drop-zone upload, and a copy of a file
        // alice already has. Each answers with the file's name.
        Assert.Equal("a.txt", (string)alice.Upload("CornerstoneServer.StreamingQuickSendUploadFileContent", Encoding.UTF8.GetBytes("aaa"), "a.txt")["Name"]);
        Assert.Equal("b.txt", (string)alice.Upload("CornerstoneServer.StreamingDropZoneUploadFileContent", Encoding.UTF8.GetBytes("bbb"), "b.txt")["Name"]);
        Assert.Equal("readme.txt", (string)alice.Json("CornerstoneServer.StreamingQuickSendCopyFileContent", "path", "/docs/readme.txt")["Name"]);
        string id = send(alice, "Files");
        string unc = id + "://";

        JToken files = alice.Json("CornerstoneServer.DirectoryGetListingUserQuickLinks", new[] { "path", unc, "quickSendId", id, "quickLinkUNC", unc }.Concat(Sorted).ToArray());
        // Names are put in ordinal order before comparing, so the listing's own order is not
        // checked.
        Assert.Equal(new[] { "a.txt", "b.txt", "readme.txt" }, files["Content"].Select(e => (string)e["Name"]).OrderBy(n => n).ToArray());
        Assert.Equal("3", alice.Text("CornerstoneServer.DirectoryGetListingUserQuickLinksItemCount", "path", unc));

        JToken recipient = alice.Json("CornerstoneServer.QuickSendEnumeratePath", "path", unc)["QuickLinks"].Single();
        Assert.Equal("6", (string)recipient["recipientid"]);
        // The quick send's root grants R and L.
        Assert.Equal("R------L-----", alice.Json("CornerstoneServer.QuickSendGetPermissions", "quickLinkId", id, "path", unc, "sessionId", null).ToString());

        // Narrowing the permissions to download leaves the root at R and L, while a file inside
        // shows R alone.
        alice.Json("CornerstoneServer.QuickSendModifyPermission", "path", unc, "username", "erin", "permissions", "download", "quicklink", id);
        Assert.Equal("R------L-----", alice.Json("CornerstoneServer.QuickSendGetPermissions", "quickLinkId", id, "path", unc, "sessionId", null).ToString());
        Assert.Equal("R------------", alice.Json("CornerstoneServer.QuickSendGetPermissions", "quickLinkId", id, "path", unc + "a.txt", "sessionId", null).ToString());

        JToken resolved = alice.Json("CornerstoneServer.ResolveQuickSend", "quickLinkId", id);
        Assert.Equal("2", (string)resolved["OwnerId"]);
        // Unlike a file link, a quick send resolves as a directory.
        Assert.Equal("1", (string)resolved["IsDirectory"]);

        Client erin = Client.LogOn("erin", "erinpw");
        // erin is the recipient, not the owner, so her change is refused with Value 0 and alice's
        // settings stay as they were. erin can still download a file by root plus name.
        Assert.Equal(0, (int)erin.Json("CornerstoneServer.QuickSendModifyPermission", "path", unc, "username", "erin", "permissions", "view|edit", "quicklink", id)["Value"]);
        Assert.Equal("R------L-----", alice.Json("CornerstoneServer.QuickSendGetPermissions", "quickLinkId", id, "path", unc, "sessionId", null).ToString());
        Assert.Equal("aaa", Encoding.UTF8.GetString(erin.Bytes("CornerstoneServer.StreamingDownloadFileContent", "path", unc + "a.txt")));

        // Deleting by root leaves no recipients listed.
        Assert.Equal(1, (int)alice.Json("CornerstoneServer.QuickSendDelete", "path", unc)["Value"]);
        Assert.Empty(alice.Json("CornerstoneServer.QuickSendEnumeratePath", "path", unc)["QuickLinks"]);
    }

    [Fact]
    public void QuickLinkLogonToAQuickSendChecksItsPassword()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        alice.Upload("CornerstoneServer.StreamingQuickSendUploadFileContent", Encoding.UTF8.GetBytes("p"), "p.txt");
        string id = send(alice, "Protected", "secret");

        Client visitor = new Client();
        Assert.Equal(0, (int)visitor.Json("CornerstoneServer.UserQuickLinkLogon", "quickLinkId", id, "ownerId", "2", "recipientId", "6", "password", "wrong", "address", "127.0.0.1")["Value"]);
        Assert.Equal(1, (int)visitor.Json("CornerstoneServer.UserQuickLinkLogon", "quickLinkId", id, "ownerId", "2", "recipientId", "6", "password", "secret", "address", "127.0.0.1")["Value"]);
        Assert.Equal("p", Encoding.UTF8.GetString(visitor.Bytes("CornerstoneServer.StreamingDownloadFileContent", "path", id + "://p.txt")));
        Assert.Equal("p", Encoding.UTF8.GetString(visitor.Bytes("CornerstoneServer.StreamingGetFileStreamContent", "path", id + "://p.txt")));
    }

    [Fact]
    public void AFailedQuickSendUploadKeepsTheUsersOwnFileOfThatName()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        alice.Upload("CornerstoneServer.StreamingUploadFileContent", Encoding.UTF8.GetBytes("mine"), "keep.bin", "path", "/");

        // One byte past the 1000000-byte quota, under the name of a file alice already owns. The
        // refused upload is an HTTP 500 and must not overwrite her file.
        var response = alice.Send("CornerstoneServer.StreamingQuickSendUploadFileContent", new byte[1000001], "keep.bin");
        Assert.Equal(500, (int)response.StatusCode);

        Assert.Equal("mine", Encoding.UTF8.GetString(alice.Bytes("CornerstoneServer.StreamingDownloadFileContent", "path", "/keep.bin")));
    }
}
