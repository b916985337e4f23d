using System.Globalization;
using System.Net;
using System.Net.Sockets;
using EnterpriseDT.Net.Ftp;
using Xunit;

namespace ZalvoTro.Tests;

public class CoreTests
{
	/// <summary>
	/// Every owner and key pair here must leave Connect refusing, and the error must name the
	/// class.
	/// </summary>
	[Theory]
	[InlineData(null, null)]
	[InlineData("someone", "not a key")]
	[InlineData("someone", "c2lnbmF0dXJlIHRoYXQgaXMgbm90IHZhbGlk")]
	public void ConnectRefusesWithoutLicence(string owner, string key)
	{
		using ExFTPConnection c = Servers.NewConnection();
		c.LicenseOwner = owner;
		c.LicenseKey = key;
		FTPException ex = Assert.Throws<FTPException>(() => c.Connect());
		Assert.Contains("ExFTPConnection", ex.Message);
		Assert.False(c.IsConnected);
	}

	[Theory]
	[InlineData(null)]
	[InlineData("c2lnbmF0dXJlIHRoYXQgaXMgbm90IHZhbGlk")]
	public void ClientsRefuseUntilUnlocked(string key)
	{
		ExFTPClient ftp = new ExFTPClient { RemoteHost = Servers.Host, ControlPort = Servers.FtpPort };
		var http = new EnterpriseDT.Net.Ftp.Http.HttpClient { RemoteHost = Servers.Host, ControlPort = Servers.HttpPort };
		if (key != null)
		{
			ftp.Unlock("someone", key);
			http.Unlock("someone", key);
		}
		// Unlock with an unaccepted key still refuses. HttpClient.Get checks the licence without a
		// prior Connect.
		Assert.Contains("ExFTPClient: no valid license key", Assert.Throws<FTPException>(ftp.Connect).Message);
		Assert.Contains("HttpClient: no valid license key", Assert.Throws<FTPException>(http.Connect).Message);
		Assert.Contains("HttpClient: no valid license key", Assert.Throws<FTPException>(() => http.Get("x", "/x")).Message);
		Assert.False(ftp.IsConnected || http.IsConnected);
	}

	[Fact]
	public void ConnectLogsInAndWrongPasswordFails()
	{
		string dir = Servers.ServerDir(Servers.FtpRoot, out _);
		using ExFTPConnection c = Servers.NewConnection();
		c.Password = "wrong";
		// The wrong password is refused with 530, and the connection is not left connected.
		Assert.Equal("530", Assert.Throws<FTPException>(() => Servers.ConnectBehindLicence(c)).ReplyCode);
		Assert.False(c.IsConnected);
		c.Password = Servers.Password;
		c.ServerDirectory = dir;
		Servers.ConnectBehindLicence(c);
		// A ServerDirectory set before connecting is in effect after login.
		Assert.Equal(dir, c.ServerDirectory);
		c.Close();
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
		// The second ASCII upload appends, so the server file holds the text twice.
		c.UploadFile("a.txt", "a.txt", true);
		c.TransferType = FTPTransferType.BINARY;
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(path, "b.bin")));
		// The server stores the CRLF sent in ASCII mode as LF.
		Assert.Equal("hello\nworld\nhello\nworld\n", File.ReadAllText(Path.Combine(path, "a.txt")));
		FTPFile[] files = c.GetFileInfos("");
		Assert.Equal(100000, files.Single(f => f.Name == "b.bin").Size);
		c.DownloadFile("b2.bin", "b.bin");
		c.TransferType = FTPTransferType.ASCII;
		c.DownloadFile("a2.txt", "a.txt");
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(local, "b2.bin")));
		// The ASCII download turns the server's line ends back into LF.
		Assert.Equal("hello\nworld\nhello\nworld\n", File.ReadAllText(Path.Combine(local, "a2.txt")));
		c.Close();
		Assert.False(c.IsConnected);
	}

	[Theory]
	[InlineData(2)]
	[InlineData(3)]
	public void IOErrorsAreRetriedWithResume(int fails)
	{
		using FakeServer s = new(fails);
		string local = Servers.TempDir();
		using ExFTPConnection c = Servers.NewConnection(s.Port);
		c.RetryCount = 2;
		// The partial file must survive a failure so that a retry can resume from it.
		c.DeleteOnFailure = false;
		c.LocalDirectory = local;
		Servers.ConnectBehindLicence(c);
		if (fails > 2) Assert.ThrowsAny<IOException>(() => c.DownloadFile("f", "f"));
		else c.DownloadFile("f", "f");
		Assert.Equal(3, s.Retrs);
		Assert.Equal(2, s.Rests);
		if (fails == 2) Assert.Equal(s.Data, File.ReadAllBytes(Path.Combine(local, "f")));
	}

	[Fact]
	public void ErrorReplyIsNotRetried()
	{
		using FakeServer s = new(0);
		using ExFTPConnection c = Servers.NewConnection(s.Port);
		c.LocalDirectory = Servers.TempDir();
		Servers.ConnectBehindLicence(c);
		FTPException ex = Assert.Throws<FTPException>(() => c.DownloadFile("m", "missing"));
		Assert.Equal("550", ex.ReplyCode);
		Assert.Equal("550 missing: not found", ex.Message);
		// An error reply is not retried: one RETR, and no local file is left.
		Assert.Equal(1, s.Retrs);
		Assert.False(File.Exists(Path.Combine(c.LocalDirectory, "m")));
	}

	[Theory]
	[InlineData(false, false)]
	[InlineData(false, true)]
	[InlineData(true, false)]
	[InlineData(true, true)]
	public void IntegrityCheck(bool pyftpd, bool alter)
	{
		string dir = Servers.ServerDir(pyftpd ? Servers.Ftp2Root : Servers.FtpRoot, out string path);
		string remote = Path.Combine(path, "f.bin");
		File.WriteAllBytes(remote, new byte[10000]);
		using ExFTPConnection c = Servers.NewConnection(pyftpd ? Servers.Ftp2Port : 0);
		c.ServerDirectory = dir;
		c.LocalDirectory = Servers.TempDir();
		c.IntegrityCheckTransfers = true;
		Servers.ConnectBehindLicence(c);
		// after the last bytes: pyftpdlib (size check) gets a longer file, ProFTPD (XCRC) one of the same size
		c.BytesTransferred += (_, e) =>
		{
			// The file changes only at the final event of 10000 bytes, so the download completes
			// before the check.
			if (!alter || e.ByteCount < 10000) return;
			using FileStream f = new(remote, FileMode.Open);
			// One server gets an extra byte at the end, so the size differs. The other gets its
			// first byte changed, so the size stays the same.
			f.Seek(0, pyftpd ? SeekOrigin.End : SeekOrigin.Begin);
			f.WriteByte(1);
		};
		if (alter) Assert.Throws<FTPIntegrityCheckException>(() => c.DownloadFile("f.bin", "f.bin"));
		else c.DownloadFile("f.bin", "f.bin");
	}

	[Fact]
	public void ResumeTransferContinuesPartialFiles()
	{
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		string local = Servers.TempDir();
		byte[] bin = new byte[100000];
		new Random(3).NextBytes(bin);
		File.WriteAllBytes(Path.Combine(path, "f.bin"), bin);
		// Local f.bin holds the first 30000 bytes; the resumed download sends REST, which shows as
		// a 350 reply.
		File.WriteAllBytes(Path.Combine(local, "f.bin"), bin[..30000]);
		File.WriteAllBytes(Path.Combine(local, "p.bin"), bin[..40000]);
		using ExFTPConnection c = Servers.NewConnection();
		c.ServerDirectory = dir;
		c.LocalDirectory = local;
		Servers.ConnectBehindLicence(c);
		List<string> replies = new();
		c.ReplyReceived += (_, e) => replies.Add(e.Message);
		c.ResumeTransfer();
		c.DownloadFile("f.bin", "f.bin");
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(local, "f.bin")));
		Assert.Contains(replies, r => r.StartsWith("350"));
		c.UploadFile("p.bin", "g.bin", false);
		c.ResumeTransfer();
		// g.bin already holds 40000 bytes equal to f.bin's start. The resumed upload appends the
		// other 60000.
		c.UploadFile("f.bin", "g.bin", false);
		Assert.Equal(bin, File.ReadAllBytes(Path.Combine(path, "g.bin")));
	}

	[Fact]
	public void CancelStopsTransferAndDeletesPartialFile()
	{
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		File.WriteAllBytes(Path.Combine(path, "f.bin"), new byte[200000]);
		using ExFTPConnection c = Servers.NewConnection();
		c.ServerDirectory = dir;
		c.LocalDirectory = Servers.TempDir();
		// The rate limit keeps the transfer going long enough for the cancel to arrive
		// mid-transfer.
		c.MaxTransferRate = 50000;
		Servers.ConnectBehindLicence(c);
		Task cancel = null;
		// ??= starts one cancel task, from the first event, on another thread.
		c.BytesTransferred += (_, e) => cancel ??= Task.Run(c.CancelTransfer);
		Assert.Throws<FTPTransferCancelledException>(() => c.DownloadFile("f.bin", "f.bin"));
		Assert.False(File.Exists(Path.Combine(c.LocalDirectory, "f.bin")));
		// The server file is untouched and is the only entry.
		Assert.Equal(200000, c.GetFileInfos("").Single().Size);
	}

	[Fact]
	public void GetFileInfosGivesNamesSizesDirsAndDates()
	{
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		DateTime recent = DateTime.UtcNow.AddDays(-3);
		// Truncated to the minute because a recent LIST entry shows time to the minute. The 2020
		// entry shows only the year, so it reads as midnight.
		recent = recent.AddTicks(-(recent.Ticks % TimeSpan.TicksPerMinute));
		File.WriteAllBytes(Path.Combine(path, "old.bin"), new byte[123]);
		File.SetLastWriteTimeUtc(Path.Combine(path, "old.bin"), new DateTime(2020, 3, 4, 5, 6, 0));
		File.WriteAllText(Path.Combine(path, "new file.txt"), "hi");
		File.SetLastWriteTimeUtc(Path.Combine(path, "new file.txt"), recent);
		Directory.CreateDirectory(Path.Combine(path, "sub"));
		using ExFTPConnection c = Servers.Connected();
		FTPFile[] f = c.GetFileInfos(dir).OrderBy(x => x.Name).ToArray();
		Assert.Equal(new[] { "new file.txt", "old.bin", "sub" }, f.Select(x => x.Name));
		Assert.Equal(new[] { 2L, 123L }, f.Take(2).Select(x => x.Size));
		Assert.Equal(new[] { false, false, true }, f.Select(x => x.Dir));
		Assert.Equal(recent, f[0].LastModified);
		Assert.Equal(new DateTime(2020, 3, 4), f[1].LastModified);
	}

	[Fact]
	public void PropertyChangedOncePerChange()
	{
		foreach (var p in typeof(ExFTPConnection).GetProperties().Where(p => p.SetMethod?.IsPublic == true))
		{
			using ExFTPConnection c = new();
			object v = p.GetValue(c);
			// Each public setter gets a different value: bools flipped, numbers plus 17, another
			// enum member, strings "x". Other types are skipped.
			v = v switch { bool b => !b, int i => i + 17, long l => l + 17, Enum e => Enum.GetValues(e.GetType()).Cast<object>().First(x => !x.Equals(e)), _ => p.PropertyType == typeof(string) ? "x" : null };
			if (v == null) continue;
			List<string> names = new();
			c.PropertyChanged += (_, e) => names.Add(e.PropertyName);
			p.SetValue(c, v);
			// Setting the same value again must raise no second event.
			p.SetValue(c, v);
			Assert.True(names.SequenceEqual(new[] { p.Name }), p.Name + ": " + string.Join(",", names));
		}
		using ExFTPConnection d = new();
		List<string> changes = new();
		d.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
		// A change inside ProxySettings is reported once, under its dotted name.
		d.ProxySettings.ProxyPort = 1080;
		d.ProxySettings.ProxyPort = 1080;
		Assert.Equal(new[] { "ProxySettings.ProxyPort" }, changes);
	}

	[Theory]
	[InlineData("-rw-r--r--   1 ftp ftp   1234 Mar  4  2020 a b.txt", "a b.txt", 1234, false)]
	[InlineData("drwxr-xr-x   2 ftp ftp   4096 Mar  4  2020 sub", "sub", 4096, true)]
	[InlineData("lrwxrwxrwx   1 ftp ftp      5 Mar  4  2020 ln -> a b.txt", "ln", 5, false)]
	[InlineData("total 8", null, 0, false)]
	public void ParsesListLines(string line, string name, long size, bool dir)
	{
		FTPFile f = FTPFile.Parse(line);
		Assert.Equal(name, f?.Name);
		if (f == null) return;
		Assert.Equal((size, dir, new DateTime(2020, 3, 4)), (f.Size, f.Dir, f.LastModified));
	}

	[Theory]
	[InlineData(-10)]
	[InlineData(10)]
	public void ListTimeWithoutYearIsInLastYear(int days)
	{
		DateTime t = DateTime.Now.AddDays(days);
		// A line with no year is placed in the past: a date 10 days ahead is read as last year.
		FTPFile f = FTPFile.Parse("-rw-r--r-- 1 u g 1 " + t.ToString("MMM d HH:mm", CultureInfo.InvariantCulture) + " x");
		Assert.Equal(new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0).AddYears(days > 0 ? -1 : 0), f.LastModified);
	}

	[Theory]
	[InlineData("Entering Passive Mode (127,0,0,1,117,48).", "127,0,0,1,117,48")]
	[InlineData("Entering Passive Mode 127,0,0,1,117,48", "127,0,0,1,117,48")]
	[InlineData("Entering Passive Mode (127,0,0,1,117)", null)]
	public void PasvAddress(string text, string address)
	{
		// Six numbers are required; parentheses are optional.
		Assert.Equal(address, new ExFTPClient().GetPASVAddress(text));
	}

	/// <summary>An FTP server for one client that serves "f" by RETR, resetting the first failing transfers.</summary>
	sealed class FakeServer : IDisposable
	{
		readonly TcpListener listener = new(IPAddress.Loopback, 0);
		public readonly byte[] Data = new byte[50000];
		public int Retrs, Rests;
		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		public FakeServer(int fails)
		{
			new Random(2).NextBytes(Data);
			listener.Start();
			Task.Run(() => Serve(fails));
		}

		void Serve(int fails)
		{
			using TcpClient ctl = listener.AcceptTcpClient();
			StreamReader r = new(ctl.GetStream());
			StreamWriter w = new(ctl.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
			w.WriteLine("220 fake");
			TcpListener pasv = null;
			int rest = 0;
			for (string line; (line = r.ReadLine()) != null && !line.StartsWith("QUIT");)
			{
				string arg = line.Length > 5 ? line[5..] : "";
				if (line.StartsWith("USER")) w.WriteLine("331 pass");
				else if (line.StartsWith("PWD")) w.WriteLine("257 \"/\"");
				else if (line.StartsWith("REST")) { rest = int.Parse(arg); Rests++; w.WriteLine("350 ok"); }
				else if (line.StartsWith("PASV"))
				{
					pasv = new TcpListener(IPAddress.Loopback, 0);
					pasv.Start();
					int p = ((IPEndPoint)pasv.LocalEndpoint).Port;
					// p >> 8 and p & 255 are the inverse of p1*256+p2.
					w.WriteLine($"227 Entering Passive Mode (127,0,0,1,{p >> 8},{p & 255})");
				}
				else if (line.StartsWith("RETR") && arg != "f")
				{
					Retrs++;
					// No data connection follows a refused RETR, so the listener is stopped.
					pasv.Stop();
					w.WriteLine("550-No such file\r\n550-here\r\n550 " + arg + ": not found");
				}
				else if (line.StartsWith("RETR"))
				{
					bool fail = ++Retrs <= fails;
					w.WriteLine("150 go");
					using (Socket d = pasv.AcceptSocket())
					{
						pasv.Stop();
						// A failing transfer sends 1000 bytes from the REST offset.
						d.Send(Data, rest, fail ? 1000 : Data.Length - rest, SocketFlags.None);
						// The pause lets those bytes arrive. Linger 0 then makes the close a
						// reset, so the client's read fails instead of ending cleanly.
						Thread.Sleep(fail ? 100 : 0);
						if (fail) d.LingerState = new LingerOption(true, 0);
					}
					// REST applies to one RETR only.
					rest = 0;
					w.WriteLine(fail ? "426 reset" : "226 done");
				}
				else w.WriteLine(line.StartsWith("PASS") ? "230 ok" : "200 ok");
			}
			w.WriteLine("221 bye");
		}

		public void Dispose() => listener.Stop();
	}
}
