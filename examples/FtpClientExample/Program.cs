/*
 * Logs in to an FTP server with the five arguments, makes one folder and closes the connection;
 * exits 0 when the folder was made, 1 on a failed login or folder, 2 on wrong usage.
 */
using System;
using System.Threading;
using WPTcpConnections.FtpClient;

// Usage: FtpClientExample HOST PORT USER PASSWORD FOLDER (HOST is an IP address, e.g. 127.0.0.1)
if (args.Length != 5)
{
    Console.WriteLine("usage: FtpClientExample HOST PORT USER PASSWORD FOLDER");
    return 2;
}
var client = new FTPAsyncClient(args[0], int.Parse(args[1]), args[2], args[3]);
var cancel = new CancellationTokenSource();
string error = await client.Login(cancel);
// Login yields empty text on success, otherwise the error text.
if (error != "")
{
    Console.WriteLine("login failed: " + error);
    return 1;
}
bool made = await client.MakeFolder(args[4], cancel);
client.Close();
Console.WriteLine(made ? "folder " + args[4] + " made" : "folder " + args[4] + " not made");
return made ? 0 : 1;
