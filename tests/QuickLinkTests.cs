/*
 * Covers quick links, which share one owner's file or folder with named users. Share creates a
 * link and returns its id. Each test then works with the link from the owner's side (enumerate,
 * resolve, change, unshare, delete), from the recipient's side (shared listing, recent flags,
 * download), or as a fresh client using a link logon. A link's id followed by :// addresses what
 * it shares. Owner id 2 is alice and recipient id 6 is erin.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

public class QuickLinkTests
{
    /// <summary>
    /// All mail options are off, with a fixed sender and message. These pairs are appended to every
    /// Share call.
    /// </summary>
    private static readonly string[] NoMail = { "from", "alice@example.com", "emailMe", "false", "emailRecipient", "false", "returnReceipt", "false", "message", "hi" };

    /// <summary>
    /// Shares path with users and returns the new link's id.
    /// </summary>
    public static string Share(Client owner, string path, string permissions, string users, string expireyType = "0", string expireyInfo = "")
    {
        // expireyType 0 with empty info is the default. The logon test passes 1 with a past date
        // to get an expired link.
        string[] args = new[] { "path", path, "permissions", permissions, "users", users, "expireyType", expireyType, "expireyInfo", expireyInfo }.Concat(NoMail).ToArray();
        JToken created = owner.Json("CornerstoneServer.QuickLinkCreate", args);
        // Creating a link reports success as ErrorCode 0 inside ServerResult, and the new id comes
        // back in Result, not in Value.
        Assert.Equal(0, (int)created["ServerResult"]["ErrorCode"]);
        return (string)created["ServerResult"]["Result"];
    }

    private static string[] ids(JToken links)
    {
        // Reads the ticketid of each link. If the QuickLinks key is missing, the Select throws.
        return ((JArray)links["QuickLinks"]).Select(l => (string)l["ticketid"]).ToArray();
    }

    [Fact]
    public void ShareThenResolveGivesTheLinkWithItsPermissions()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        alice.Upload("CornerstoneServer.StreamingUploadFileContent", Encoding.UTF8.GetBytes("shared"), "s1.txt", "path", "/");
        // view|download becomes R plus L, as the resolve check below shows.
        string id = Share(alice, "/s1.txt", "view|download", "erin");

        JToken link = alice.Json("CornerstoneServer.QuickLinkEnumeratePath", "path", "/s1.txt")["QuickLinks"].Single();
        Assert.Equal(id, (string)link["ticketid"]);
        // 6 is erin's user id; UserTests reads /home/erin for that id.
        Assert.Equal("6", (string)link["recipientid"]);

        JToken resolved = alice.Json("CornerstoneServer.ResolveQuickLink", "quickLinkId", id);
        Assert.Equal("2", (string)resolved["OwnerId"]);
        Assert.Equal("R------L-----", (string)resolved["Permissions"]);
        Assert.Equal("/s1.txt", (string)resolved["TranslatedPath"]);
        Assert.Equal(id + "://", (string)resolved["QuickLinkUNC"]);
        // IsDirectory comes back as a string, and 0 means a file.
        Assert.Equal("0", (string)resolved["IsDirectory"]);

        // A client that has not logged on can still resolve the link when it names the owner and
        // recipient ids. Success here is Value 1.
        JToken byRecipient = new Client().Json("CornerstoneServer.ResolveQuickLink", "quickLinkId", id, "userId", "2", "recipientId", "6");
        Assert.Equal(1, (int)byRecipient["Value"]);
        Assert.Equal("/s1.txt", (string)byRecipient["TranslatedPath"]);

        // The publink in the enumeration is the same URL that the resolve call builds.
        Assert.Equal((string)link["publink"], (string)alice.Json("CornerstoneServer.QuickLinkResolveUrl", "quickLinkId", id)["QuickLinkUrl"]);
        // Permissions come back as a bare string, not as an object.
        Assert.Equal("R------L-----", alice.Json("CornerstoneServer.QuickLinkGetPermissions", "quickLinkId", id, "path", id + "://", "sessionId", null).ToString());
        Assert.False((bool)alice.Json("CornerstoneServer.QuickLinkEFSAuthenticationRequired"));
    }

    [Fact]
    public void RecipientSeesTheShareDownloadsItAndRemovesIt()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        string id = Share(alice, "/docs", "view|download", "erin");
        Client erin = Client.LogOn("erin", "erinpw");

        JToken top = erin.Json("CornerstoneServer.DirectoryGetListingSharedUser", "path", "/", "sortType", "SortName", "sortDirection", "SortAscending");
        // The entry is found by TicketId because erin's root may hold other shares. Single also
        // fails if the id appears twice.
        JToken docs = top["Content"].Single(e => (string)e["TicketId"] == id);
        Assert.Equal("Alice Archer", (string)docs["Owner"]);
        // A fresh share is flagged recent until the recipient opens it.
        Assert.True((bool)docs["IsRecent"]);
        Assert.Contains(id, ids(erin.Json("CornerstoneServer.QuickLinkEnumerateRecentlyShared")));

        // Listing inside a share needs the ticket id and the link root alongside the path.
        JToken inside = erin.Json("CornerstoneServer.DirectoryGetListingSharedUser", "path", id + "://", "pathTicketId", id, "pathQuickLinkUNC", id + "://", "sortType", "SortName", "sortDirection", "SortAscending");
        Assert.Equal("readme.txt", (string)inside["Content"].Single()["Name"]);
        Assert.Equal("1", erin.Text("CornerstoneServer.DirectoryGetListingSharedUserItemCount", "path", id + "://"));

        byte[] readme = erin.Bytes("CornerstoneServer.StreamingDownloadFileContent", "path", id + "://readme.txt");
        Assert.StartsWith("Read me", Encoding.UTF8.GetString(readme));
        // Downloading from the share cleared its recent flag.
        Assert.DoesNotContain(id, ids(erin.Json("CornerstoneServer.QuickLinkEnumerateRecentlyShared")));

        Assert.Equal(1, (int)erin.Json("CornerstoneServer.QuickLinkDeleteSharedUser", "quickLinkId", id)["Value"]);
        // After DeleteSharedUser, no row with this TicketId is left on page 0 of erin's shared
        // listing.
        Assert.Empty(erin.Json("CornerstoneServer.DirectoryGetListingSharedUser", "path", "/", "sortType", "SortName", "sortDirection", "SortAscending", "page", "0")["Content"].Where(e => (string)e["TicketId"] == id));
    }

    [Fact]
    public void RecentFlagsAreClearedOneOrAllAtOnce()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        // Both links go to admin, so the recent list holds both before any clearing.
        string first = Share(alice, "/docs/readme.txt", "view", "admin");
        string second = Share(alice, "/docs", "view", "admin");
        Client admin = Client.LogOn("admin", "adminpw");

        // This clears one link's flag by id and leaves the other link recent.
        admin.Text("CornerstoneServer.QuickLinkClearRecentFlag", "quicklink", first);
        string[] recent = ids(admin.Json("CornerstoneServer.QuickLinkEnumerateRecentlyShared"));
        Assert.DoesNotContain(first, recent);
        Assert.Contains(second, recent);

        // This clears every recent flag of the logged-on user at once.
        admin.Text("CornerstoneServer.QuickLinkClearRecentlyShared");
        Assert.Empty(ids(admin.Json("CornerstoneServer.QuickLinkEnumerateRecentlyShared")));
    }

    [Fact]
    public void OwnerChangesUnsharesAndDeletesLinks()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        alice.Upload("CornerstoneServer.StreamingUploadFileContent", Encoding.UTF8.GetBytes("x"), "s2.txt", "path", "/");
        string first = Share(alice, "/s2.txt", "view", "erin");
        string second = Share(alice, "/s2.txt", "view", "admin");

        // view|edit adds D at position 3, giving R--D---L-----, whereas view|download gave no D.
        alice.Json("CornerstoneServer.QuickLinkModifyPermission", "path", "/s2.txt", "username", "erin", "permissions", "view|edit", "quicklink", first);
        Assert.Equal("R--D---L-----", (string)alice.Json("CornerstoneServer.ResolveQuickLink", "quickLinkId", first)["Permissions"]);

        // Unshare drops one link by id, and the second link on the same file stays.
        alice.Json("CornerstoneServer.QuickLinkUnshare", "quicklink", first);
        Assert.Equal(new[] { second }, ids(alice.Json("CornerstoneServer.QuickLinkEnumeratePath", "path", "/s2.txt")));

        // A link's ObjectId names the shared object. UnshareAll with it removes every link on that
        // file.
        string guid = (string)alice.Json("CornerstoneServer.ResolveQuickLink", "quickLinkId", second)["ObjectId"];
        alice.Json("CornerstoneServer.QuickLinkUnshareAll", "objectGUID", guid);
        Assert.Empty(ids(alice.Json("CornerstoneServer.QuickLinkEnumeratePath", "path", "/s2.txt")));

        Share(alice, "/s2.txt", "view", "erin");
        // Delete works by path and reports Value 1.
        Assert.Equal(1, (int)alice.Json("CornerstoneServer.QuickLinkDelete", "path", "/s2.txt")["Value"]);
        Assert.Empty(ids(alice.Json("CornerstoneServer.QuickLinkEnumeratePath", "path", "/s2.txt")));
    }

    [Fact]
    public void CreateDirectReusesTheOwnersSelfShare()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        JToken first = alice.Json("CornerstoneServer.QuickLinkCreateDirect", "path", "/docs/readme.txt");
        JToken second = alice.Json("CornerstoneServer.QuickLinkCreateDirect", "path", "/docs/readme.txt");

        Assert.False(String.IsNullOrEmpty((string)first["QuickLinkId"]));
        // Asking twice for a direct link to the same path returns one id and one public link
        // rather than making a new link.
        Assert.Equal((string)first["QuickLinkId"], (string)second["QuickLinkId"]);
        Assert.Equal((string)first["PublicLink"], (string)second["PublicLink"]);
    }

    [Fact]
    public void RenamingASharedFileMovesItsLink()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        alice.Upload("CornerstoneServer.StreamingUploadFileContent", Encoding.UTF8.GetBytes("x"), "s3.txt", "path", "/");
        // The count is taken before sharing, so the later check is relative to whatever alice
        // already shares.
        int shares = int.Parse(alice.Text("CornerstoneServer.DirectoryGetListingUserSharedItemCount", "path", "/"));
        string id = Share(alice, "/s3.txt", "view", "erin");

        alice.Json("CornerstoneServer.DirectoryRenameDirectoryListingItem", "sourcePath", "/s3.txt", "destinationPath", "/s3-moved.txt");

        // Renaming the file through the directory call moves its link to the new path and leaves
        // the share count unchanged.
        Assert.Equal("/s3-moved.txt", (string)alice.Json("CornerstoneServer.ResolveQuickLink", "quickLinkId", id)["TranslatedPath"]);
        Assert.Equal(new[] { id }, ids(alice.Json("CornerstoneServer.QuickLinkEnumeratePath", "path", "/s3-moved.txt")));
        Assert.Equal((shares + 1).ToString(), alice.Text("CornerstoneServer.DirectoryGetListingUserSharedItemCount", "path", "/"));
    }

    [Fact]
    public void ModifyingAFoldersPathMovesTheLinksInsideIt()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        alice.Json("CornerstoneServer.DirectoryCreateFolder", "path", "/mp");
        alice.Upload("CornerstoneServer.StreamingUploadFileContent", Encoding.UTF8.GetBytes("x"), "f.txt", "path", "/mp/");
        string id = Share(alice, "/mp/f.txt", "view", "erin");

        // The call rewrites link paths under /mp, so the link on /mp/f.txt now answers under /mq.
        Assert.Equal(1, (int)alice.Json("CornerstoneServer.QuickLinkModifyPath", "path", "/mp", "newPath", "/mq")["Value"]);
        Assert.Equal(new[] { id }, ids(alice.Json("CornerstoneServer.QuickLinkEnumeratePath", "path", "/mq/f.txt")));
    }

    [Fact]
    public void QuickLinkLogonOpensTheLinkAndRefusesAnExpiredOne()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        string id = Share(alice, "/docs/readme.txt", "view|download", "erin");
        // Expiry type 1 with a date in the past makes a link that is already expired.
        string expired = Share(alice, "/docs/readme.txt", "view|download", "erin", "1", "2000-01-01");

        Client visitor = new Client();
        // A visitor logs on by link id with the owner and recipient ids and an empty password. The
        // expired link gives Value 0 and an error message.
        JToken refused = visitor.Json("CornerstoneServer.UserQuickLinkLogon", "quickLinkId", expired, "ownerId", "2", "recipientId", "6", "password", "", "address", "127.0.0.1");
        Assert.Equal(0, (int)refused["Value"]);
        Assert.False(String.IsNullOrEmpty((string)refused["ErrorMessage"]));

        JToken logon = visitor.Json("CornerstoneServer.UserQuickLinkLogon", "quickLinkId", id, "ownerId", "2", "recipientId", "6", "password", "", "address", "127.0.0.1");
        Assert.Equal(1, (int)logon["Value"]);
        // Here path is the bare root of a file link, which downloads the shared file itself, named
        // in Content-Disposition.
        var response = visitor.Send("CornerstoneServer.StreamingDownloadFileContent", null, null, "path", id + "://");
        Assert.Contains("readme.txt", response.Content.Headers.GetValues("Content-Disposition").Single());
        Assert.StartsWith("Read me", response.Content.ReadAsStringAsync().Result);
    }
}
