using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using EnterpriseDT.Net.Ftp;
using Xunit;

namespace ZalvoTro.Tests;

public class ExtrasTests
{
	static ExFTPConnection Conn(bool second, string dir, string local, out ConcurrentQueue<string> replies)
	{
		ExFTPConnection c = Servers.NewConnection(second ? Servers.Ftp2Port : 0);
		c.ServerDirectory = dir;
		c.LocalDirectory = local;
		c.RetryCount = 0;
		ConcurrentQueue<string> q = replies = new ConcurrentQueue<string>();
		c.ReplyReceived += (s, e) => q.Enqueue(e.Message);
		return c;
	}

	static string Dir(bool second, out string path) => Servers.ServerDir(second ? Servers.Ftp2Root : Servers.FtpRoot, out path);

	static byte[] Data(int n)
	{
		byte[] b = new byte[n];
		new Random(n).NextBytes(b.AsSpan(0, n / 2));
		return b;
	}

	[Theory]
	[InlineData(false, true)]
	[InlineData(false, false)]
	[InlineData(true, true)]
	public void CompressionKeepsData(bool second, bool beforeConnect)
	{
		byte[] data = Data(20000);
		string local = Servers.TempDir(), dir = Dir(second, out string path);
		File.WriteAllBytes(Path.Combine(local, "z.bin"), data);
		using ExFTPConnection c = Conn(second, dir, local, out var replies);
		c.CompressionPreferred = beforeConnect;
		Servers.ConnectBehindLicence(c);
		c.CompressionPreferred = true;
		Assert.Contains(replies, r => r.StartsWith(second ? "501" : "200 OK"));
		c.UploadFile("z.bin", "z.bin", false);
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(path, "z.bin")));
		Assert.Equal(data.Length, c.GetFileInfos("").Single(f => f.Name == "z.bin").Size);
		c.DownloadFile("z2.bin", "z.bin");
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "z2.bin")));
	}

	[Fact]
	public void MaxTransferRateCapsTransfer()
	{
		string local = Servers.TempDir(), dir = Dir(false, out string path);
		File.WriteAllBytes(Path.Combine(path, "r.bin"), Data(40000));
		using ExFTPConnection c = Conn(false, dir, local, out _);
		Servers.ConnectBehindLicence(c);
		c.MaxTransferRate = 50000;
		Stopwatch sw = Stopwatch.StartNew();
		c.DownloadFile("r.bin", "r.bin");
		Assert.True(sw.ElapsedMilliseconds >= 790, sw.ElapsedMilliseconds + " ms");
		Assert.Equal(40000, new FileInfo(Path.Combine(local, "r.bin")).Length);
	}

	[Fact]
	public void KeepAliveIdleSendsPwd()
	{
		using ExFTPConnection c = Conn(false, null, null, out var replies);
		Assert.Throws<ArgumentException>(() => c.KeepAlivePeriodSecs = 0);
		c.KeepAlivePeriodSecs = 1;
		Servers.ConnectBehindLicence(c);
		replies.Clear();
		Stopwatch sw = Stopwatch.StartNew();
		Assert.True(SpinWait.SpinUntil(() => replies.Any(r => r.StartsWith("257")), 10000));
		Assert.True(sw.ElapsedMilliseconds >= 900, sw.ElapsedMilliseconds + " ms");
		Assert.True(c.IsConnected);
		c.Close();
		Servers.ConnectBehindLicence(c);
		replies.Clear();
		Assert.True(SpinWait.SpinUntil(() => replies.Any(r => r.StartsWith("257")), 5000));
	}

	[Theory]
	[InlineData(false, false)]
	[InlineData(false, true)]
	[InlineData(true, false)]
	[InlineData(true, true)]
	public void KeepAliveTransferSendsNoop(bool second, bool upload)
	{
		byte[] data = Data(60000);
		string local = Servers.TempDir(), dir = Dir(second, out string path);
		File.WriteAllBytes(Path.Combine(upload ? local : path, "k.bin"), data);
		using ExFTPConnection c = Conn(second, dir, local, out var replies);
		c.KeepAliveIdle = false;
		c.KeepAlivePeriodSecs = 1;
		c.KeepAliveTransfer = true;
		c.MaxTransferRate = 40000;
		Servers.ConnectBehindLicence(c);
		if (upload) c.UploadFile("k.bin", "k.bin", false);
		else c.DownloadFile("k.bin", "k.bin");
		Assert.Contains(replies, r => r.Contains("NOOP") || r.Contains("did nothing"));
		Assert.Equal(dir, c.ServerDirectory);
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(upload ? path : local, "k.bin")));
	}

	[Fact]
	public void DroppedControlConnectionCloses()
	{
		using TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		Task.Run(() =>
		{
			using TcpClient t = l.AcceptTcpClient();
			StreamReader r = new StreamReader(t.GetStream());
			StreamWriter w = new StreamWriter(t.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
			w.WriteLine("220 fake");
			for (string s; (s = r.ReadLine()) != null && !s.StartsWith("CWD");)
				w.WriteLine(s.StartsWith("USER") ? "331 password" : s.StartsWith("PASS") ? "230 in" : "200 ok");
		});
		using ExFTPConnection c = Servers.NewConnection(((IPEndPoint)l.LocalEndpoint).Port);
		Exception error = null;
		c.Error += (s, e) => error = e.Exception;
		Servers.ConnectBehindLicence(c);
		Assert.True(c.IsConnected);
		Assert.Same(Assert.ThrowsAny<IOException>(() => c.ChangeWorkingDirectory("x")), error);
		Assert.False(c.IsConnected);
		Assert.Throws<FTPException>(() => c.GetFileInfos(""));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void TransferFileFXPCopies(bool toSecond)
	{
		byte[] data = Data(100000);
		string dir = Dir(false, out string path), dir2 = Dir(toSecond, out string path2);
		File.WriteAllBytes(Path.Combine(path, "f.bin"), data);
		using ExFTPConnection a = Conn(false, dir, null, out _), b = Conn(toSecond, dir2, null, out _);
		Servers.ConnectBehindLicence(a);
		Servers.ConnectBehindLicence(b);
		Assert.Equal("550", Assert.Throws<FTPException>(() => a.TransferFileFXP(b, "absent.bin", "x.bin")).ReplyCode);
		a.TransferFileFXP(b, "f.bin", "g.bin");
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(path2, "g.bin")));
		Assert.Equal(dir, a.ServerDirectory);
		Assert.Equal(data.Length, b.GetFileInfos("").Single(f => f.Name == "g.bin").Size);
	}

	[Fact]
	public void FxpRefusesHttp()
	{
		using ExFTPConnection a = Servers.Connected(), h = new ExFTPConnection { Protocol = FileTransferProtocol.HTTP };
		Assert.Throws<FTPException>(() => a.TransferFileFXP(h, "f.bin", "g.bin"));
		Assert.True(a.IsConnected);
	}
}
