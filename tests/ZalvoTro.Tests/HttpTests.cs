using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Proxy;
using Xunit;

namespace ZalvoTro.Tests;

public class HttpTests
{
	/// <summary>An HTTP connection to http.server with a fresh folder holding "a b.txt" and b.bin; that folder's name.</summary>
	static ExFTPConnection Http(out string dir, out byte[] bin)
	{
		dir = Servers.ServerDir(Servers.HttpRoot, out string path);
		bin = new byte[200000];
		new Random(3).NextBytes(bin);
		File.WriteAllBytes(Path.Combine(path, "b.bin"), bin);
		File.WriteAllText(Path.Combine(path, "a b.txt"), "line 1\r\nline 2\n");
		ExFTPConnection c = Servers.NewConnection();
		c.Protocol = FileTransferProtocol.HTTP;
		c.ServerPort = Servers.HttpPort;
		c.LocalDirectory = Servers.TempDir();
		return c;
	}

	[Fact]
	public void ProtocolHttpDownloads()
	{
		using ExFTPConnection c = Http(out string dir, out byte[] bin);
		c.Protocol = FileTransferProtocol.FTP;
		c.ServerPort = 21;
		c.Protocol = FileTransferProtocol.HTTP;
		Assert.Equal(80, c.ServerPort);
		c.Protocol = FileTransferProtocol.FTP;
		Assert.Equal(21, c.ServerPort);
		c.Protocol = FileTransferProtocol.HTTP;
		c.ServerPort = Servers.HttpPort;
		List<string> events = new List<string>();
		c.LoggingIn += (s, e) => events.Add("LoggingIn");
		c.LoggedIn += (s, e) => events.Add("LoggedIn");
		Servers.ConnectBehindLicence(c);
		Assert.Equal(new[] { "LoggingIn", "LoggedIn" }, events);
		c.DownloadFile("a.txt", dir + "/a b.txt");
		c.DownloadFile("b.bin", dir + "/b.bin");
		Assert.Equal("line 1\r\nline 2\n", File.ReadAllText(Path.Combine(c.LocalDirectory, "a.txt")));
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(c.LocalDirectory, "b.bin")));
		Assert.Throws<FTPException>(() => c.Protocol = FileTransferProtocol.FTP);
		Assert.Equal(FileTransferProtocol.HTTP, c.Protocol);
	}

	[Fact]
	public void MissingFileThrows404AndLeavesNoFile()
	{
		using ExFTPConnection c = Http(out string dir, out _);
		c.DeleteOnFailure = true;
		Servers.ConnectBehindLicence(c);
		FTPException ex = Assert.Throws<FTPException>(() => c.DownloadFile("x.txt", dir + "/missing.txt"));
		Assert.Contains("404", ex.ReplyCode + ex.Message);
		Assert.Empty(Directory.GetFiles(c.LocalDirectory));
	}

	[Fact]
	public void DownloadThroughHttpProxy()
	{
		using ExFTPConnection c = Http(out string dir, out byte[] bin);
		c.ProxySettings = new ProxySettings
		{
			ProxyType = ProxyType.Http, ProxyAddress = "127.0.0.1", ProxyPort = Servers.HttpProxyPort,
			UserName = Servers.ProxyUser, Password = Servers.ProxyPassword
		};
		Servers.ConnectBehindLicence(c);
		c.DownloadFile("b.bin", dir + "/b.bin");
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(c.LocalDirectory, "b.bin")));
	}
}
