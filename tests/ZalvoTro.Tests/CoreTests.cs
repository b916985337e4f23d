using EnterpriseDT.Net.Ftp;
using Xunit;

namespace ZalvoTro.Tests;

public class CoreTests
{
	[Fact]
	public void ConnectRefusesWithoutLicence()
	{
		using ExFTPConnection c = Servers.NewConnection();
		FTPException ex = Assert.Throws<FTPException>(() => c.Connect());
		Assert.Contains("ExFTPConnection", ex.Message);
		Assert.False(c.IsConnected);
	}

	[Theory]
	[InlineData(FTPConnectMode.PASV)]
	[InlineData(FTPConnectMode.ACTIVE)]
	public void UploadListDownload(FTPConnectMode mode)
	{
		string local = Servers.TempDir();
		File.WriteAllText(Path.Combine(local, "a.txt"), "hello\nworld\n");
		byte[] bin = new byte[100000];
		new Random(1).NextBytes(bin);
		File.WriteAllBytes(Path.Combine(local, "b.bin"), bin);
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		using ExFTPConnection c = Servers.NewConnection();
		c.ConnectMode = mode;
		c.ServerDirectory = dir;
		c.LocalDirectory = local;
		Servers.ConnectBehindLicence(c);
		c.UploadFile("b.bin", "b.bin", false);
		c.TransferType = FTPTransferType.ASCII;
		c.UploadFile("a.txt", "a.txt", false);
		c.TransferType = FTPTransferType.BINARY;
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(path, "b.bin")));
		Assert.Equal("hello\nworld\n", File.ReadAllText(Path.Combine(path, "a.txt")));
		FTPFile[] files = c.GetFileInfos("");
		Assert.Equal(100000, files.Single(f => f.Name == "b.bin").Size);
		c.DownloadFile("b2.bin", "b.bin");
		c.TransferType = FTPTransferType.ASCII;
		c.DownloadFile("a2.txt", "a.txt");
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(local, "b2.bin")));
		Assert.Equal("hello\nworld\n", File.ReadAllText(Path.Combine(local, "a2.txt")));
		c.Close();
		Assert.False(c.IsConnected);
	}
}
