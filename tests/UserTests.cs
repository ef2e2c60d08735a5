/*
 * Covers user calls: logon outcomes by Value code, user details and quota, finding users, and
 * changing a password. The logon helper uses a fresh client for each attempt and returns only
 * Value. Attempts therefore share no session, but they do change server state, such as bob's count
 * of failed logons.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class UserTests
{
    private static int logon(string username, string password)
    {
        return (int)new Client().Json("CornerstoneServer.UserLogon", "username", username, "password", password, "address", "127.0.0.1")["Value"];
    }

    [Fact]
    public void LogonReadsTheUsersDetailsAndLogoffEndsTheSession()
    {
        Client alice = Client.LogOn("alice", "alicepw");

        // alice is not an admin, while admin is.
        Assert.False((bool)alice.Json("CornerstoneServer.IsUserAdmin")["IsAdmin"]);
        Assert.True((bool)Client.LogOn("admin", "adminpw").Json("CornerstoneServer.IsUserAdmin")["IsAdmin"]);
        // Several parameters are requested at once, joined with |.
        JToken values = alice.Json("CornerstoneServer.UserGetParameters", "parameters", "FullName|HomeDir")["UserParameterValues"];
        Assert.Equal("Alice Archer", (string)values["FullName"]);
        Assert.Equal("/home/alice", (string)values["HomeDir"]);
        // User id 6 resolves to erin's home folder.
        Assert.Equal("/home/erin", (string)alice.Json("CornerstoneServer.UserGetParameterByUserId", "parameter", "HomeDir", "userId", "6")["UserParameterValue"]);

        JToken quota = alice.Json("CornerstoneServer.UserGetQuota");
        Assert.True((bool)quota["HasQuotaEnabled"]);
        Assert.Equal(1000000L, (long)quota["QuotaDiskSpace"]);
        Assert.True((long)quota["QuotaUsedSpace"] > 0);
        // Free space is the 1000000-byte quota minus the space already used.
        Assert.Equal(1000000L - (long)quota["QuotaUsedSpace"], (long)quota["QuotaFreeSpace"]);

        Assert.NotEqual("0", alice.Text("CornerstoneServer.DirectoryGetListingItemCount", "path", "/"));
        Assert.Equal(1, (int)alice.Json("CornerstoneServer.UserLogoff")["Value"]);
        // After logoff, the same client's listing counts 0 items.
        Assert.Equal("0", alice.Text("CornerstoneServer.DirectoryGetListingItemCount", "path", "/"));
    }

    [Fact]
    public void ParametersOfOneUserAreNotAnsweredForAnother()
    {
        Client alice = Client.LogOn("alice", "alicepw");

        Assert.Equal("Alice Archer", (string)alice.Json("CornerstoneServer.UserGetParameter", "parameter", "FullName", "username", "alice")["UserParameterValue"]);
        Assert.Equal("Erin Ellis", (string)alice.Json("CornerstoneServer.UserGetParameter", "parameter", "FullName", "username", "erin")["UserParameterValue"]);
        // An unknown user gives Value 0 instead of a parameter value.
        Assert.Equal(0, (int)alice.Json("CornerstoneServer.UserGetParameter", "parameter", "FullName", "username", "nobody")["Value"]);
    }

    [Fact]
    public void FindUserOffersMatchingNamesAndAnAdHocAddress()
    {
        Client alice = Client.LogOn("alice", "alicepw");

        JToken found = alice.Json("CornerstoneServer.UserFindUser", "search", "er");
        // er matches erin only. A full mail address is offered as an ad-hoc user even with no
        // account, but a bare word that matches no user gives nothing.
        Assert.Equal(new[] { "erin" }, ((JArray)found["Users"]).Select(u => (string)u["id"]).ToArray());
        Assert.Equal("friend@example.org", (string)alice.Json("CornerstoneServer.UserFindUser", "search", "friend@example.org")["Users"][0]["id"]);
        Assert.Empty(alice.Json("CornerstoneServer.UserFindUser", "search", "friend")["Users"]);
        // Lookup answers with the user id and the name joined by a comma.
        Assert.Equal("6,erin", (string)alice.Json("CornerstoneServer.userLookupUser", "search", "erin")["UserParameterValue"]);
    }

    [Fact]
    public void LogonRefusesBadPasswordDisabledExpiredAndTooManyBadPasswords()
    {
        Assert.Equal(0, logon("alice", "wrong"));
        Assert.Equal(0, logon("nobody", "x"));
        // Refusals other than a bad password have their own codes: 3 for carol, 2 for dave, and 4
        // once too many bad passwords are reached.
        Assert.Equal(3, logon("carol", "carolpw"));
        Assert.Equal(2, logon("dave", "davepw"));

        // bob may fail three times: the third refusal and every logon after it is "maximum exceeded".
        Assert.Equal(0, logon("bob", "wrong"));
        Assert.Equal(0, logon("bob", "wrong"));
        Assert.Equal(4, logon("bob", "wrong"));
        Assert.Equal(4, logon("bob", "bobpw"));
    }

    [Fact]
    public void ResetPasswordNeedsTheOldPassword()
    {
        Client admin = Client.LogOn("admin", "adminpw");

        Assert.Equal(0, (int)admin.Json("CornerstoneServer.UserResetPassword", "oldPassword", "wrong", "newPassword", "next")["Value"]);
        Assert.Equal(1, (int)admin.Json("CornerstoneServer.UserResetPassword", "oldPassword", "adminpw", "newPassword", "next")["Value"]);
        // The old password stops working once it has been changed.
        Assert.Equal(0, logon("admin", "adminpw"));
        // Sets adminpw back, because other tests log on as admin with it.
        Assert.Equal(1, (int)Client.LogOn("admin", "next").Json("CornerstoneServer.UserResetPassword", "oldPassword", "next", "newPassword", "adminpw")["Value"]);
    }
}
