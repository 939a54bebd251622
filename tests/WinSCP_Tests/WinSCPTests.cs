using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace WinSCP_Tests
{
    public class WinSCPTests
    {
        private readonly WinSCP_Interface.WinSCP winscp = new WinSCP_Interface.WinSCP();

        private static string Env(string name) => Environment.GetEnvironmentVariable(name);

        private int Connect(string mode, int port, string secure = "", string key = null, string password = null) {
            // A null key means the server's own fingerprint: the certificate one for ftps, none
            // for plain ftp, and the SSH one for every other mode. An explicit "" from a caller is
            // kept as "".
            key = key ?? (mode == "ftps" ? Env("WCS_CERT_FP") : mode == "ftp" ? "" : Env("WCS_SSH_FP"));
            return this.winscp.Connect("127.0.0.1", Env("WCS_USER"), password ?? Env("WCS_PASS"), port, mode, key, secure);
        }

        private static string Local(string text) {
            // The random name stops cases from sharing a local file. The .txt extension lets the
            // stub's automatic mode pick ASCII, because uploads check the local path's extension.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        [Theory]
        [InlineData("ftp", 2121, "")]
        [InlineData("ftps", 2121, "explicitssl")]
        [InlineData("ftps", 2121, "explicittls")]
        [InlineData("ftps", 2990, "implicit")]
        [InlineData("ftps", 2990, "other")]
        [InlineData("sftp", 2222, "")]
        [InlineData("scp", 2222, "")]
        [InlineData("default", 2222, "")]
        public void PutAndGetMoveTheFileInEachMode(string mode, int port, string secure) {
            // The remote name joins mode and secure mode, for example "ftpsexplicittls", so cases
            // on the same server don't collide. The file's text is the mode name, checked after
            // the round trip.
            string local = Local(mode), remote = mode + secure;
            Assert.Equal(1, this.Connect(mode, port, secure));
            // Passing true removes the local file after upload, as the next assertion checks.
            Assert.Equal(0, this.winscp.PutFile(local, remote, true, "binary"));
            Assert.False(File.Exists(local));
            // Passing true here removes the remote copy, so FileExists then gives -1.
            Assert.Equal(0, this.winscp.GetFile(remote, local, true, "binary"));
            Assert.Equal(mode, File.ReadAllText(local));
            Assert.Equal(-1, this.winscp.FileExists(remote));
            // After Dispose, calls on the closed session must fail with -1.
            this.winscp.Dispose();
            Assert.Equal(-1, this.winscp.CreateDir("closed"));
        }

        [Theory]
        [InlineData("sftp", 2222, "", "SHA256:AAAA", null)]
        [InlineData("default", 2222, "", "", null)]
        [InlineData("ftps", 2990, "implicit", "7A:8B:C7:9E", null)]
        [InlineData("ftp", 2121, "", null, "wrong")]
        public void ConnectRefusesAnUnknownServerOrAWrongPassword(string mode, int port, string secure, string key, string password) {
            // Each case fails: a made-up SSH key, an empty key, a wrong certificate fingerprint,
            // or a wrong FTP password. LastError must then carry text.
            Assert.Equal(-1, this.Connect(mode, port, secure, key, password));
            Assert.NotEqual("", this.winscp.LastError());
        }

        [Theory]
        [InlineData("ascii", "a\nb\n")]
        [InlineData("binary", "a\r\nb\r\n")]
        [InlineData("automatic", "a\nb\n")]
        public void FtpTransferModeSetsTheLineEnds(string transfer, string expected) {
            string local = Local("a\r\nb\r\n");
            this.Connect("ftp", 2121);
            // The CRLF file goes up in the given mode and comes back in binary. ASCII and
            // automatic (.txt) uploads are expected to store LF, while binary keeps CRLF.
            Assert.Equal(0, this.winscp.PutFile(local, "lines", false, transfer));
            Assert.Equal(0, this.winscp.GetFile("lines", local, false, "binary"));
            Assert.Equal(expected, File.ReadAllText(local));
        }

        [Theory]
        [InlineData("ftp", 2121)]
        [InlineData("sftp", 2222)]
        public void FolderJobsWorkAndReportFailures(string mode, int port) {
            string local = Local(""), name = Path.GetFileName(local), file = mode + "/" + name;
            this.Connect(mode, port);
            Assert.Equal(0, this.winscp.CreateDir(mode));
            Assert.Equal(0, this.winscp.CreateDir(mode + "/sub"));
            // The trailing slash makes the stub append the local file name, so the file lands at
            // mode/name.
            Assert.Equal(0, this.winscp.PutFile(local, mode + "/", false, "binary"));
            Assert.Equal(0, this.winscp.FileExists(file));
            // The listing is JSON with separate Folders and Files arrays of objects that carry
            // Name.
            var list = JsonDocument.Parse(this.winscp.ListDirectory(mode)).RootElement;
            Assert.Equal("sub", list.GetProperty("Folders")[0].GetProperty("Name").GetString());
            Assert.Equal(name, list.GetProperty("Files")[0].GetProperty("Name").GetString());
            Assert.Equal(0, this.winscp.RemoveFile(file));
            Assert.Equal(-1, this.winscp.FileExists(file));
            // Removing or fetching a file that is already gone must give -1.
            Assert.Equal(-1, this.winscp.RemoveFile(file));
            Assert.Equal(-1, this.winscp.GetFile(file, local, false, "binary"));
            // Listing a file path is expected to give "{}" rather than an error code.
            Assert.Equal("{}", this.winscp.ListDirectory(file));
        }
    }
}
