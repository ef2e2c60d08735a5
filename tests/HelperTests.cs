/*
 * Calls helper endpoints without logging on and compares the raw response text, in which JSON
 * strings keep their quotes. The tests cover cookies, size formatting, permission letters
 * addressed by position, and date conversion.
 */
using Xunit;

public class HelperTests
{
    [Fact]
    public void CookiesAreWrittenReadAndCleared()
    {
        Client client = new Client();

        client.Text("CornerstoneCookies.WriteCookieValue", "name", "c1", "value", "v1", "expires", "1");
        client.Text("CornerstoneCookies.WriteCookieValueSeconds", "name", "c2", "value", "v2", "expires", "60");
        // Both cookies are written before either is read, so each read also shows that writing the
        // second cookie left the first intact.
        Assert.Equal("v1", client.Json("CornerstoneCookies.ReadCookieValue", "name", "c1").ToString());
        Assert.Equal("v2", client.Json("CornerstoneCookies.ReadCookieValue", "name", "c2").ToString());

        client.Text("CornerstoneCookies.ClearCookie", "name", "c1");
        // A cleared cookie reads back as the JSON literal null.
        Assert.Equal("null", client.Text("CornerstoneCookies.ReadCookieValue", "name", "c1"));
        Assert.Equal("false", client.Text("CornerstoneCookies.IsSecureConnection"));
    }

    [Fact]
    public void BytesReadInThousands()
    {
        Client client = new Client();

        // Sizes step by 1000, not 1024. 1000 bytes is 1 KB, and 1536000 / 1000000 = 1.536, which
        // is shown to two places as 1.54 MB.
        Assert.Equal("\"999 B\"", client.Text("CornerstoneServerFileElement.ConvertBytesToReadable", "sizeInBytes", "999"));
        Assert.Equal("\"1 KB\"", client.Text("CornerstoneServerFileElement.ConvertBytesToReadable", "sizeInBytes", "1000"));
        Assert.Equal("\"1.54 MB\"", client.Text("CornerstoneServerFileElement.ConvertBytesToReadable", "sizeInBytes", "1536000"));
    }

    [Fact]
    public void PermissionLettersAreReadAndWrittenByPosition()
    {
        Client client = new Client();

        // Letters are upper-cased and padded with - out to all 13 positions.
        Assert.Equal("\"RW-----------\"", client.Text("CornerstoneServerFileElement.SanitizePermissions", "permissions", "rw"));
        // List is position 7, counting from zero, in RWADNMRLIGSXU. An R in that position doesn't
        // count, and a string too short to reach it answers false.
        Assert.Equal("true", client.Text("CornerstoneServerFileElement.HasPermission", "permissions", "R------L-----", "permissionBit", "List"));
        Assert.Equal("false", client.Text("CornerstoneServerFileElement.HasPermission", "permissions", "-------R-----", "permissionBit", "List"));
        Assert.Equal("false", client.Text("CornerstoneServerFileElement.HasPermission", "permissions", "R", "permissionBit", "List"));
        // Share sits at position 10, so setting it on an empty string pads only up to that letter,
        // which gives 11 characters.
        Assert.Equal("\"----------S\"", client.Text("CornerstoneServerFileElement.SetPermission", "permissions", "", "permissionBit", "Share"));
        Assert.Equal("\"-WADNMRLIGSXU\"", client.Text("CornerstoneServerFileElement.ClearPermission", "permissions", "RWADNMRLIGSXU", "permissionBit", "Read"));
        // Clearing a position past the end of the string returns the string unchanged.
        Assert.Equal("\"R\"", client.Text("CornerstoneServerFileElement.ClearPermission", "permissions", "R", "permissionBit", "List"));
    }

    [Fact]
    public void DatesAreReadAsFileTimesOleDatesOrNothing()
    {
        Client client = new Client();

        // A large integer is read as a Windows file time and shown with a month name and GMT. A
        // fractional number is read as an OLE date, where .5 is noon. An empty value gives the
        // Unix epoch in ISO form.
        Assert.Equal("\"Jan-01-2021 12:00 AM GMT\"", client.Text("CornerstoneServerFileElement.ConvertAODateToString", "date", "132539328000000000"));
        Assert.Equal("\"2021-01-01 12:00:00\"", client.Text("CornerstoneServerFileElement.ConvertAODateToString", "date", "44197.5"));
        Assert.Equal("\"1970-01-01T00:00:00\"", client.Text("CornerstoneServerFileElement.ConvertAODateToString", "date", ""));
    }
}
