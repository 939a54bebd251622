// Stand-in for the WinSCP .NET assembly, which no registry serves and whose WinSCP.exe is Windows-only:
// the members WinSCP_Interface calls, moving files through FluentFTP (FTP, FTPS) and SSH.NET (SFTP, SCP).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using FluentFTP;
using Renci.SshNet;

namespace WinSCP
{
    public enum Protocol { Sftp, Scp, Ftp }
    public enum FtpMode { Passive }
    public enum FtpSecure { None, Implicit, ExplicitSsl, ExplicitTls }
    public enum TransferMode { Binary, Ascii, Automatic }

    public class SessionOptions
    {
        public string HostName, UserName, Password, SshHostKeyFingerprint, SslHostCertificateFingerprint;
        public int PortNumber;
        public Protocol Protocol;
        public FtpMode FtpMode;
        public FtpSecure FtpSecure;
    }

    public class TransferOptions
    {
        public TransferMode TransferMode;
    }

    public class TransferOperationResult
    {
        internal Exception Failure;
        /// <summary>
        /// Check rethrows whatever exception the one transfer raised (an I/O, FluentFTP or SSH.NET
        /// one), while WinSCP's own Check throws the first of its recorded failures as a
        /// SessionRemoteException.
        /// </summary>
        public void Check() { if (this.Failure != null) throw this.Failure; }
    }

    public class RemoteFileInfo
    {
        /// <summary>
        /// Permissions are a plain string cut from the listing's permission text, where WinSCP's
        /// RemoteFileInfo holds a FilePermissions object.
        /// </summary>
        public string Name, FilePermissions;
        public long Length;
        public bool IsDirectory;
        public DateTime LastWriteTime;
    }

    public class RemoteDirectoryInfo
    {
        public List<RemoteFileInfo> Files = new List<RemoteFileInfo>();
    }

    public class Session : IDisposable
    {
        private static readonly string[] TextExtensions = { ".txt", ".htm", ".html", ".xml", ".ini", ".cfg" };
        private FtpClient ftp;
        private SftpClient sftp;
        private ScpClient scp;

        public void Open(SessionOptions options) {
            if (options.Protocol == Protocol.Ftp) {
                this.ftp = new FtpClient(options.HostName, options.UserName, options.Password, options.PortNumber);
                this.ftp.Config.EncryptionMode = options.FtpSecure == FtpSecure.None ? FtpEncryptionMode.None
                    : options.FtpSecure == FtpSecure.Implicit ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit;
                this.ftp.ValidateCertificate += (client, e) => e.Accept = e.PolicyErrors == SslPolicyErrors.None
                    || BitConverter.ToString(SHA256.Create().ComputeHash(e.Certificate.GetRawCertData())).Replace('-', ':')
                        .Equals(options.SslHostCertificateFingerprint, StringComparison.OrdinalIgnoreCase);
                this.ftp.Connect();
                return;
            }
            this.sftp = new SftpClient(options.HostName, options.PortNumber, options.UserName, options.Password);
            Connect(this.sftp, options.SshHostKeyFingerprint);
            if (options.Protocol == Protocol.Scp) {
                this.scp = new ScpClient(options.HostName, options.PortNumber, options.UserName, options.Password,
                    RemotePathTransformation.ShellQuote);
                Connect(this.scp, options.SshHostKeyFingerprint);
            }
        }

        private static void Connect(BaseClient client, string key) {
            key = (key ?? "").Split(' ').Last().Replace("SHA256:", "");
            client.HostKeyReceived += (sender, e) => e.CanTrust = key.TrimEnd('=') == e.FingerPrintSHA256
                || key.Equals(e.FingerPrintMD5, StringComparison.OrdinalIgnoreCase);
            client.Connect();
        }

        /// <summary>
        /// Only one local file path is handled; WinSCP also takes wildcard masks and transfers
        /// every match, which here would fail in File.OpenRead.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options) {
            if (remotePath.EndsWith("/")) remotePath += Path.GetFileName(localPath);
            return Run(() => {
                using (var stream = File.OpenRead(localPath)) {
                    if (this.ftp != null) this.Ftp(localPath, options).UploadStream(stream, remotePath);
                    else if (this.scp != null) this.scp.Upload(stream, remotePath);
                    else this.sftp.UploadFile(stream, remotePath);
                }
                if (remove) File.Delete(localPath);
            });
        }

        public TransferOperationResult GetFiles(string remotePath, string localPath, bool remove, TransferOptions options) {
            if (Directory.Exists(localPath)) localPath = Path.Combine(localPath, Path.GetFileName(remotePath));
            return Run(() => {
                var stream = new MemoryStream();
                if (this.ftp != null) this.Ftp(remotePath, options).DownloadStream(stream, remotePath);
                else if (this.scp != null) this.scp.Download(remotePath, stream);
                else this.sftp.DownloadFile(remotePath, stream);
                File.WriteAllBytes(localPath, stream.ToArray());
                if (remove) this.Remove(remotePath);
            });
        }

        private FtpClient Ftp(string path, TransferOptions options) {
            bool ascii = options.TransferMode == TransferMode.Ascii || options.TransferMode == TransferMode.Automatic
                && TextExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
            this.ftp.Config.UploadDataType = this.ftp.Config.DownloadDataType = ascii ? FtpDataType.ASCII : FtpDataType.Binary;
            return this.ftp;
        }

        private static TransferOperationResult Run(Action action) {
            var result = new TransferOperationResult();
            try {
                action();
            }
            catch (Exception e) { result.Failure = e; }
            return result;
        }

        public TransferOperationResult RemoveFiles(string path) {
            return Run(() => this.Remove(path));
        }

        private void Remove(string path) {
            if (this.ftp != null) this.ftp.DeleteFile(path);
            else this.sftp.DeleteFile(path);
        }

        public void CreateDirectory(string path) {
            if (this.ftp == null) this.sftp.CreateDirectory(path);
            else if (!this.ftp.CreateDirectory(path)) throw new IOException(path + " already exists");
        }

        public bool FileExists(string path) {
            return this.ftp == null ? this.sftp.Exists(path) : this.ftp.FileExists(path) || this.ftp.DirectoryExists(path);
        }

        public RemoteDirectoryInfo ListDirectory(string path) {
            var directory = new RemoteDirectoryInfo();
            if (this.ftp == null) {
                // The . and .. entries are dropped, unlike WinSCP, whose listing keeps the parent
                // entry flagged by IsParentDirectory.
                directory.Files.AddRange(this.sftp.ListDirectory(path).Where(f => f.Name != "." && f.Name != "..")
                    .Select(f => new RemoteFileInfo { Name = f.Name, IsDirectory = f.IsDirectory, Length = f.Length,
                        FilePermissions = f.Attributes.ToString().Substring(1, 9), LastWriteTime = f.LastWriteTime }));
            }
            else if (this.ftp.DirectoryExists(path)) {
                directory.Files.AddRange(this.ftp.GetListing(path).Select(f => new RemoteFileInfo { Name = f.Name,
                    IsDirectory = f.Type == FtpObjectType.Directory, Length = f.Size,
                    FilePermissions = f.RawPermissions.Substring(1), LastWriteTime = f.Modified }));
            }
            else throw new IOException(path + " is no directory");
            return directory;
        }

        public void Dispose() {
            this.ftp?.Dispose();
            this.sftp?.Dispose();
            this.scp?.Dispose();
        }
    }
}
