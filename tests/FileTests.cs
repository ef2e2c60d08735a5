/*
 * Checks file transfer and permission calls as alice: a two-chunk upload read back byte for byte,
 * zipped downloads of a folder and of a path list, the quota refusing an upload, and which
 * permission letters allow listing.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

public class FileTests
{
    [Fact]
    public void UploadInTwoChunksThenDownloadTheSameBytes()
    {
        Client alice = Client.LogOn("alice", "alicepw");
        // These are 200000 bytes in a repeating i*7 pattern, so a misplaced or dropped chunk
        // changes the content. The data is split 150000 plus 50000.
        byte[] data = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();

        // The uploaded part is named blob, and the stored name comes from the name argument.
        // Chunks are numbered from zero out of chunks.
        JToken first = alice.Upload("CornerstoneServer.StreamingUploadFileContent", data.Take(150000).ToArray(), "blob", "name", "chunked.bin", "path", "/", "chunk", "0", "chunks", "2");
        alice.Upload("CornerstoneServer.StreamingUploadFileContent", data.Skip(150000).ToArray(), "blob", "name", "chunked.bin", "path", "/", "chunk", "1", "chunks", "2");

        Assert.Equal(1, (int)first["Value"]);
        // Both download calls must return the two chunks joined in order.
        Assert.Equal(data, alice.Bytes("CornerstoneServer.StreamingDownloadFileContent", "path", "/chunked.bin"));
        Assert.Equal(data, alice.Bytes("CornerstoneServer.StreamingGetFileStreamContent", "path", "/chunked.bin"));
        Assert.Equal("application/octet-stream", (string)alice.Json("CornerstoneServer.StreamingGetMimeType", "path", "/chunked.bin"));
        Assert.Equal("text/plain", (string)alice.Json("CornerstoneServer.StreamingGetMimeType", "path", "/docs/readme.txt"));
    }

    [Fact]
    public void AFolderOrSeveralItemsDownloadAsOneZip()
    {
        Client alice = Client.LogOn("alice", "alicepw");

        // A folder download is a zip archive, recognised by its PK signature.
        Assert.Equal("PK", Encoding.ASCII.GetString(alice.Bytes("CornerstoneServer.StreamingDownloadFileContent", "path", "/docs"), 0, 2));
        // Several paths are joined with |. Zip headers keep entry names as plain text, so
        // readme.txt shows up in the raw bytes.
        byte[] several = alice.Bytes("CornerstoneServer.StreamingDownloadFileContent", "paths", "/docs|/docs/readme.txt");
        Assert.Equal("PK", Encoding.ASCII.GetString(several, 0, 2));
        Assert.Contains("readme.txt", Encoding.ASCII.GetString(several));
    }

    [Fact]
    public void TheQuotaRefusesAnUploadPastIt()
    {
        Client alice = Client.LogOn("alice", "alicepw");

        // This is one byte past alice's 1000000-byte quota.
        JToken refused = alice.Upload("CornerstoneServer.StreamingUploadFileContent", new byte[1000001], "toobig.bin", "path", "/");

        Assert.Equal(0, (int)refused["Value"]);
        Assert.Equal(0, (int)alice.Json("CornerstoneServer.DirectoryPathExists", "path", "/toobig.bin")["Value"]);
        // The fragment matches both Quota and quota.
        Assert.Contains("uota", (string)alice.Json("CornerstoneServer.ServerGetLastError"));
    }

    [Fact]
    public void PermissionsOfOwnFoldersAllowListing()
    {
        Client alice = Client.LogOn("alice", "alicepw");

        string permissions = (string)alice.Json("CornerstoneServer.PermissionGetFilePermission", "path", "/docs")["Permissions"];
        Assert.Equal("RWADNMRLIGSXU", permissions);
        Assert.True((bool)alice.Json("CornerstoneServer.PermissionCanListFiles", "permissions", permissions));
        // With only the read letter and no L, listing is denied.
        Assert.False((bool)alice.Json("CornerstoneServer.PermissionCanListFiles", "permissions", "R------------"));
    }
}
