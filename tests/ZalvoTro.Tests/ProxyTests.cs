using System.Net;
using System.Net.Sockets;
using System.Text;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Proxy;
using EnterpriseDT.Util.Socks;
using Xunit;

namespace ZalvoTro.Tests;

public class ProxyTests
{
	static ProxySettings Proxy(ProxyType type, int port, string user = null, string pass = null) =>
		new ProxySettings { ProxyType = type, ProxyAddress = "127.0.0.1", ProxyPort = port, UserName = user, Password = pass };

	static int DeadPort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	static void RoundTrip(ExFTPConnection c)
	{
		string local = Servers.TempDir();
		byte[] bin = new byte[70000];
		new Random(2).NextBytes(bin);
		File.WriteAllBytes(Path.Combine(local, "b.bin"), bin);
		c.ServerDirectory = Servers.ServerDir(Servers.FtpRoot, out string path);
		c.LocalDirectory = local;
		Servers.ConnectBehindLicence(c);
		c.UploadFile("b.bin", "b.bin", false);
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(path, "b.bin")));
		Assert.Equal(70000, c.GetFileInfos("").Single(f => f.Name == "b.bin").Size);
		c.DownloadFile("c.bin", "b.bin");
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(local, "c.bin")));
		c.Close();
	}

	[Theory]
	[InlineData(false, FTPConnectMode.PASV)]
	[InlineData(false, FTPConnectMode.ACTIVE)]
	[InlineData(true, FTPConnectMode.PASV)]
	[InlineData(true, FTPConnectMode.ACTIVE)]
	public void Socks4UploadListDownload(bool obsoleteContext, FTPConnectMode mode)
	{
		using ExFTPConnection c = Servers.NewConnection();
		c.ConnectMode = mode;
		c.ProxySettings = Proxy(ProxyType.Socks4, obsoleteContext ? DeadPort() : Servers.SocksPort);
		if (obsoleteContext) c.SocksProxySettings = new Socks4Context("127.0.0.1", Servers.SocksPort, "");
		RoundTrip(c);
	}

	[Fact]
	public void HttpProxyUploadListDownload()
	{
		using ExFTPConnection c = Servers.NewConnection();
		c.ProxySettings = Proxy(ProxyType.Http, Servers.HttpProxyPort, Servers.ProxyUser, Servers.ProxyPassword);
		RoundTrip(c);
	}

	[Fact]
	public void HttpProxyRefusesWrongCredentialsAndActiveMode()
	{
		using ExFTPConnection c = Servers.NewConnection();
		c.ProxySettings = Proxy(ProxyType.Http, Servers.HttpProxyPort, Servers.ProxyUser, "wrong");
		Assert.Contains("401 Unauthorized", Assert.Throws<FTPException>(() => Servers.ConnectBehindLicence(c)).Message);
		Assert.False(c.IsConnected);
		c.ProxySettings.Password = Servers.ProxyPassword;
		Servers.ConnectBehindLicence(c);
		c.ConnectMode = FTPConnectMode.ACTIVE;
		FTPException ex = Assert.Throws<FTPException>(() => c.GetFileInfos("/"));
		Assert.Contains("active (PORT) mode", ex.Message);
		Assert.Equal("InitActiveDataSocket", ex.TargetSite.Name);
	}

	/// <summary>Accepts one connection to a fake proxy, reads the request until done, answers reply; the request's bytes.</summary>
	static byte[] Capture(Func<List<byte>, bool> done, string reply, Action<int> connect)
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		List<byte> got = new List<byte>();
		Task server = Task.Run(() =>
		{
			using Socket s = l.AcceptSocket();
			s.ReceiveTimeout = 3000;
			byte[] b = new byte[1];
			while (!done(got) && s.Receive(b) == 1) got.Add(b[0]);
			s.Send(Encoding.Latin1.GetBytes(reply));
			s.Shutdown(SocketShutdown.Send);
		});
		try { connect(((IPEndPoint)l.LocalEndpoint).Port); }
		finally { server.Wait(5000); l.Stop(); }
		return got.ToArray();
	}

	[Theory]
	[InlineData("127.0.0.1", false, "\x7f\0\0\x01u\0")]
	[InlineData("localhost", true, "\x7f\0\0\x01u\0")]
	[InlineData("localhost", false, "\0\0\0\x01u\0localhost\0")]
	public void Socks4RequestBytes(string host, bool clientResolution, string address)
	{
		using ExFTPConnection c = Servers.NewConnection();
		c.ServerAddress = host;
		c.SocksProxySettings = new Socks4Context(IPAddress.Loopback, 0, "u", clientResolution);
		byte[] got = Capture(b => b.Count > 8 && b.Count(x => x == 0) >= (b[4] + b[5] + b[6] == 0 ? 5 : 3),
			"\0\x5b\0\0\0\0\0\0", port =>
			{
				c.SocksProxySettings.ProxyPort = port;
				Assert.Contains("91", Assert.Throws<FTPException>(() => Servers.ConnectBehindLicence(c)).Message);
			});
		Assert.Equal("\x04\x01\x08\x49" + address, Encoding.Latin1.GetString(got));
	}

	[Fact]
	public void Socks4BindReplyOfZeroAddressMeansProxy()
	{
		IPEndPoint bound = null;
		byte[] got = Capture(b => b.Count == 9, "\0\x5a\x12\x34\0\0\0\0", port =>
		{
			var s = new EnterpriseDT.Net.StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			s.Connect(new IPEndPoint(IPAddress.Loopback, port));
			bound = new Socks4Context(IPAddress.Loopback, port, "", true).NewHelper().Bind(s, "127.0.0.1");
			s.Close();
		});
		Assert.Equal("\x04\x02\0\0\x7f\0\0\x01\0", Encoding.Latin1.GetString(got));
		Assert.Equal(new IPEndPoint(IPAddress.Loopback, 0x1234), bound);
	}

	[Fact]
	public void HttpConnectRequestText()
	{
		using ExFTPConnection c = Servers.NewConnection();
		c.ProxySettings = Proxy(ProxyType.Http, 0, "Aladdin", "open sesame");
		string got = Encoding.Latin1.GetString(Capture(b => b.Count > 4 && b[^1] == '\n' && b[^3] == '\n',
			"HTTP/1.0 403 Forbidden\r\n\r\n", port =>
			{
				c.ProxySettings.ProxyPort = port;
				Assert.Contains("403", Assert.Throws<FTPException>(() => Servers.ConnectBehindLicence(c)).Message);
			}));
		Assert.StartsWith("CONNECT 127.0.0.1:2121 HTTP/1.0\r\n", got);
		Assert.Contains("\r\nProxy-Authorization: Basic QWxhZGRpbjpvcGVuIHNlc2FtZQ==\r\n", got);
		Assert.EndsWith("\r\n\r\n", got);
	}
}
