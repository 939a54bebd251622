/*
 * Drives one round trip through the wrapper from the arguments: connect, create a per-mode folder,
 * upload the local file, check and list it, download it to the temp folder, then delete it
 * remotely.
 */
#:project ../src/SOLREVIA-WCS_Transportation__InterfaceProject/WinSCP_Library/WinSCP_Library.csproj
// Plays the COM caller: host, user, password, port, mode, key, secure mode, local file.
var winscp = new WinSCP_Interface.WinSCP();
string dir = "example-" + args[4], remote = dir + "/" + Path.GetFileName(args[7]);
Show("Connect", winscp.Connect(args[0], args[1], args[2], int.Parse(args[3]), args[4], args[5], args[6]));
Show("CreateDir", winscp.CreateDir(dir));
Show("PutFile", winscp.PutFile(args[7], dir + "/", false, "binary"));
Show("FileExists", winscp.FileExists(remote));
Console.WriteLine("ListDirectory: " + winscp.ListDirectory(dir));
Show("GetFile", winscp.GetFile(remote, Path.GetTempPath(), false, "binary"));
Show("RemoveFile", winscp.RemoveFile(remote));
winscp.Dispose();

void Show(string call, int result) {
    // Negative results also print the wrapper's last error text; zero and positive results print
    // alone.
    Console.WriteLine(call + ": " + result + (result < 0 ? " " + winscp.LastError() : ""));
}
