// Example: connect, upload a file, list, download it back and close.
// Usage: dotnet run --project examples/Example -- SERVER PORT USER PASSWORD LICENCE_OWNER LICENCE_KEY
using EnterpriseDT.Net.Ftp;

if (args.Length < 6)
{
	Console.WriteLine("usage: SERVER PORT USER PASSWORD LICENCE_OWNER LICENCE_KEY");
	return 2;
}
using ExFTPConnection ftp = new ExFTPConnection
{
	ServerAddress = args[0], ServerPort = int.Parse(args[1]), UserName = args[2], Password = args[3],
	LicenseOwner = args[4], LicenseKey = args[5]
};
try
{
	ftp.Connect();
	Console.WriteLine("Connected to " + ftp.ServerAddress + ", in " + ftp.ServerDirectory);
	string local = Path.GetTempFileName();
	File.WriteAllText(local, "Hello from the example\n");
	ftp.UploadFile(local, "example.txt", false);
	foreach (FTPFile f in ftp.GetFileInfos(""))
		Console.WriteLine("  " + f);
	ftp.DownloadFile(local + ".back", "example.txt");
	Console.WriteLine("Downloaded: " + File.ReadAllText(local + ".back").Trim());
	ftp.Close();
	return 0;
}
catch (FTPException ex)
{
	Console.WriteLine("Failed: " + ex.Message);
	return 1;
}
