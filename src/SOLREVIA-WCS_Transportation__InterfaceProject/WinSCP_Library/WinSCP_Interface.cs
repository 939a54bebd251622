/*
 * Wraps one WinSCP .NET session in a COM-visible class whose methods report status codes instead
 * of throwing. Connect must run first: it builds the session options from the protocol mode and
 * fingerprint, opens the session and stores it in a field that every later transfer, removal,
 * directory and listing call uses. Each of those methods catches any exception, keeps its message
 * in a shared text field that LastError returns, and reports failure as -1, or "{}" for a listing.
 * Dispose releases the session when work is done.
 */
using System;
using System.Runtime.InteropServices;
using WinSCP;
using System.Collections;

namespace WinSCP_Interface
{
    /// <summary>
    /// AutoDual generates a dual class interface, so COM clients can call these methods through
    /// early or late binding.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class WinSCP
    {
        private SessionOptions sessionOptions;
        private Session session;
        private TransferOperationResult transferResult;
        /// <summary>
        /// Holds the message of the most recently caught exception; success never resets it, so
        /// LastError can return the text of an earlier failure.
        /// </summary>
        private string error;
 
        public WinSCP() { error = ""; }
        public string LastError() { return error; }

        /// <summary>
        /// Mode and SecureMode are matched exactly and case-sensitively. Success returns 1, while
        /// the other int methods return 0 on success. A null Mode, or a null SecureMode with
        /// "ftps", throws inside the try and so yields -1.
        /// </summary>
        public int Connect(string sHostName, string sUsername, string sPassword, int sPort, string Mode, string Key, string SecureMode) {
            try {
                this.sessionOptions = new SessionOptions {
                    HostName = sHostName,
                    UserName = sUsername,
                    Password = sPassword,
                    PortNumber = sPort,
                };
                if (Mode.Equals("ftp")) {
                    this.sessionOptions.Protocol = Protocol.Ftp;
                }
                else if (Mode.Equals("scp")) {
                    this.sessionOptions.Protocol = Protocol.Scp;
                    this.sessionOptions.SshHostKeyFingerprint = Key;
                }
                else if (Mode.Equals("sftp")) {
                    this.sessionOptions.Protocol = Protocol.Sftp;
                    this.sessionOptions.SshHostKeyFingerprint = Key;
                }
                else if (Mode.Equals("ftps")) {
                    // "ftps" keeps the plain FTP protocol and adds TLS/SSL, forcing passive mode,
                    // and Key is taken as the server certificate fingerprint rather than an SSH
                    // host key.
                    this.sessionOptions.Protocol = Protocol.Ftp;
                    this.sessionOptions.FtpMode = FtpMode.Passive;
                    if (SecureMode.Equals("implicit")) {
                        this.sessionOptions.FtpSecure = FtpSecure.Implicit;
                    }
                    else if (SecureMode.Equals("explicitssl")) {
                        this.sessionOptions.FtpSecure = FtpSecure.ExplicitSsl;
                    }
                    else if (SecureMode.Equals("explicittls")) {
                        this.sessionOptions.FtpSecure = FtpSecure.ExplicitTls;
                    }
                    else {
                        // Any unrecognised SecureMode falls back to implicit TLS.
                        this.sessionOptions.FtpSecure = FtpSecure.Implicit;
                    }
                    this.sessionOptions.SslHostCertificateFingerprint = Key;
                }
                else {
                    // Any other Mode leaves Protocol at the SessionOptions default and sets an SSH
                    // fingerprint only when Key is non-empty.
                    if (!Key.Equals("")) {
                        this.sessionOptions.SshHostKeyFingerprint = Key;
                    }
                }                
                this.session = new Session();
                this.session.Open(this.sessionOptions);
                return 1;
            }
            catch (Exception e) { error = e.Message; return -1; }
        }

        /// <summary>
        /// Upload: FilePath is local, FileDest remote, and lerase is passed as the remove flag, so
        /// true deletes the local source after a successful transfer.
        /// </summary>
        public int PutFile(string FilePath,string FileDest,bool lerase,string Mode) {
            try {
                TransferOptions transferOptions = new TransferOptions();
                // "binary" and "ascii" select those modes; every other value, including an empty
                // string, selects automatic mode.
                if (Mode.Equals("binary")) {
                    transferOptions.TransferMode = TransferMode.Binary;
                }
                else if (Mode.Equals("ascii")) {
                    transferOptions.TransferMode = TransferMode.Ascii;
                }
                else {
                    transferOptions.TransferMode = TransferMode.Automatic;
                }
                this.transferResult = this.session.PutFiles(FilePath, FileDest, lerase, transferOptions);
                // Check throws if any file in the batch failed, which turns a partial failure into
                // -1 with that message.
                this.transferResult.Check();

                return 0;
            }
            catch (Exception e) { error = e.Message; return -1; }
        }

        /// <summary>
        /// Unlike the other methods it has no try/catch, so any exception from the session reaches
        /// the caller.
        /// </summary>
        public void Dispose() { this.session.Dispose(); }

        /// <summary>
        /// Download, mirroring PutFile: FilePath is remote, FileDest local, and lerase true removes
        /// the remote source after transfer.
        /// </summary>
        public int GetFile(string FilePath, string FileDest, bool lerase, string Mode) {
            try {
                TransferOptions transferOptions = new TransferOptions();
                if (Mode.Equals("binary")) {
                    transferOptions.TransferMode = TransferMode.Binary;
                }
                else if (Mode.Equals("ascii")) {
                    transferOptions.TransferMode = TransferMode.Ascii;
                }
                else {
                    transferOptions.TransferMode = TransferMode.Automatic;
                }
                transferResult = this.session.GetFiles(FilePath, FileDest, lerase, transferOptions);
                transferResult.Check();
                return 0;
            }
            catch (Exception e) { error = e.Message; return -1; }
        }

        public int RemoveFile(string FilePath) {
            try {
                // The path is passed through to RemoveFiles unchanged; Check then raises the first
                // failed removal.
                var RemovalResult = this.session.RemoveFiles(FilePath);
                RemovalResult.Check();
                return 0;
            }
            catch (Exception e) { error = e.Message; return -1; }
        }

        public int CreateDir(string FilePath) {
            try {
                this.session.CreateDirectory(FilePath);
                return 0;
            }
            catch (Exception e) { error = e.Message; return -1; }
        }

        /// <summary>
        /// Returns 0 when the path exists and -1 both when it is missing and on error; only the
        /// error case updates the error text.
        /// </summary>
        public int FileExists(string FilePath) {
            try {
                if (this.session.FileExists(FilePath)) return 0;
                return -1;
            }
            catch (Exception e) { error = e.Message; return -1; }
        }

        /// <summary>
        /// Builds JSON-like text by string concatenation, splitting entries into a "Folders" and a
        /// "Files" array; an array is omitted when it has no entries, so an empty directory gives
        /// "{\r\n}". Name, FilePermissions and LastWriteTime are inserted as-is between quotes.
        /// </summary>
        public string ListDirectory(string DirPath) {
            try {
                RemoteDirectoryInfo directory = this.session.ListDirectory(DirPath);

                string ret = "{";
                ArrayList Files = new ArrayList();
                ArrayList Dirs = new ArrayList();
                
                foreach (RemoteFileInfo fileinfo in directory.Files) {
                    if (fileinfo.IsDirectory) {
                        Dirs.Add(fileinfo);
                    }
                    else {
                        Files.Add(fileinfo);
                    }
                }
                if (Dirs.Count > 0) {
                    ret += "\"Folders\": [";
                    int i = 0;
                    foreach (RemoteFileInfo dir in Dirs) {
                        // Only entries after the first get a leading comma; for folders A and B
                        // the array becomes "[\r\n{A...}\r\n,{B...}]".
                        if (i > 0) {
                            ret += "\r\n" + ",{\"Name\": \"" + dir.Name + "\", "
                               + "\"Length\": " + dir.Length + ", "
                               + "\"FilePermissions\": \"" + dir.FilePermissions + "\", "
                               + "\"LastWriteTime\": \"" + dir.LastWriteTime + "\"}";
                        }
                        else {
                            ret += "\r\n" + "{\"Name\": \"" + dir.Name + "\", "
                               +  "\"Length\": " + dir.Length + ", "
                               + "\"FilePermissions\": \"" + dir.FilePermissions + "\", "
                               + "\"LastWriteTime\": \"" + dir.LastWriteTime + "\"}";
                        }
                        i++;
                    }
                    ret += "]";
                }
                
                if (Files.Count > 0) {
                    // The separating comma is written only when a Folders array precedes the Files
                    // array.
                    if (Dirs.Count > 0) {
                         ret += ",\n";
                    }
                    ret += "\"Files\": [";
                    int i = 0;
                    foreach (RemoteFileInfo file in Files) {
                        if (i > 0) {
                            ret += "\r\n" + ",{\"Name\": \"" + file.Name + "\", "
                               + "\"Length\": " + file.Length + ", "
                               + "\"FilePermissions\": \"" + file.FilePermissions + "\", "
                               + "\"LastWriteTime\": \"" + file.LastWriteTime + "\"}";
                        }
                        else {
                            ret += "\r\n" + "{\"Name\": \"" + file.Name + "\", "
                               + "\"Length\": " + file.Length + ", "
                               + "\"FilePermissions\": \"" + file.FilePermissions + "\", "
                               + "\"LastWriteTime\": \"" + file.LastWriteTime + "\"}";
                        }
                        i++;
                    }
                    // The Files array closes on a new line, while the Folders array closes
                    // directly after its last entry.
                    ret += "\r\n]";
                }
                ret += "\r\n}";
                return ret;
            }
            catch (Exception e) { error = e.Message; return "{}"; }
        }
    }
}
