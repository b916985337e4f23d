using System.Diagnostics;
using EnterpriseDT.Net.Ftp;
using Xunit;

namespace ZalvoTro.Tests;

public class MultiTests
{
	static readonly string[] All = { "a.txt", "b.bin", "s.d/c.txt", "s.d/deep/d.bin" };
	static readonly FileFilter Bins = f => f.Dir || f.Name.EndsWith(".bin");

	/// <summary>The tree of All under root (a new one if null), text with CR LF lines, all writable.</summary>
	static string Tree(string root = null)
	{
		root ??= Servers.TempDir();
		Directory.CreateDirectory(Path.Combine(root, "s.d/deep"));
		foreach (string f in All)
			File.WriteAllText(Path.Combine(root, f), f.EndsWith(".txt") ? "one\r\ntwo\r\n" : "\0\r\n\x7f\r\n");
		foreach (string d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Append(root))
			File.SetUnixFileMode(d, (UnixFileMode)0x1ff);
		return root;
	}

	static string[] Names(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
		.Select(f => Path.GetRelativePath(root, f)).Order().ToArray();

	/// <summary>dst holds exactly these files of src: text as ASCII moves it (CRs gone), the rest byte for byte.</summary>
	static void Same(string src, string dst, params string[] names)
	{
		Assert.Equal(names.Order(), Names(dst));
		foreach (string n in names)
		{
			byte[] b = File.ReadAllBytes(Path.Combine(src, n));
			Assert.Equal(n.EndsWith(".txt") ? b.Where(x => x != 13).ToArray() : b, File.ReadAllBytes(Path.Combine(dst, n)));
		}
	}

	[Fact]
	public void GetFileInfosTree()
	{
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		Tree(path);
		using ExFTPConnection c = Servers.Connected();
		FTPFile sub = c.GetFileInfos(dir, true).Single(f => f.Dir);
		Assert.Equal(16, sub.Size);
		Assert.Equal(6, sub.Children.Single(f => f.Dir).Size);
		Assert.Equal(new[] { "a.txt" }, c.GetFileInfos(dir, "*.txt", false).Select(f => f.Name));
		sub = c.GetFileInfos(dir, "*.*", true).Single(f => f.Dir);
		Assert.Equal(new[] { "c.txt" }, sub.Children.Select(f => f.Name));
		Assert.Equal(10, sub.Size);
		Assert.Equal("/", c.ServerDirectory);
	}

	[Theory, InlineData(false), InlineData(true)]
	public void UploadMultiple(bool viaClient)
	{
		string local = Tree(), dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		using ExFTPConnection c = Servers.Connected();
		dynamic u = viaClient ? c.ftpClient : c;
		c.ServerDirectory = dir;
		foreach (string d in new[] { "u1", "u2", "u3", "u4", "u5" }) c.CreateDirectory(d);
		c.ChangeWorkingDirectory("u1");
		u.UploadMultiple(local, "*.txt");
		c.ChangeWorkingDirectory("../u2");
		u.UploadMultiple(local, Bins);
		u.UploadMultiple(local, dir + "/u3", "*", true);
		u.UploadMultiple(local, dir + "/u4", Bins, false);
		if (!viaClient) c.UploadDirectory(local, dir + "/u5");
		if (!viaClient) c.UploadDirectory(local, dir + "/u5");
		AbstractRecursiveOperations ops = viaClient ? new ClientRecursiveOperations(c.ftpClient) : c.RecursiveOperations;
		ops.Put(local, dir + "/u6", true);
		Assert.Equal(dir + "/u2", c.ServerDirectory);
		Assert.Equal(FTPTransferType.BINARY, c.TransferType);
		Same(local, path + "/u1", "a.txt");
		Same(local, path + "/u2", "b.bin");
		Same(local, path + "/u3", All);
		Same(local, path + "/u4", "b.bin");
		if (!viaClient) Same(local, path + "/u5", All);
		Same(local, path + "/u6", All);
		ops.Delete(dir + "/u6");
		Assert.False(Directory.Exists(path + "/u6"));
	}

	[Fact]
	public void DownloadMultiple()
	{
		string local = Servers.TempDir(), dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		Tree(path);
		using ExFTPConnection c = Servers.Connected();
		c.ServerDirectory = dir;
		c.LocalDirectory = local;
		c.RecursiveOperations.Cancel();
		Assert.Throws<FTPTransferCancelledException>(() => c.DownloadMultiple("l1", "*.txt"));
		c.DownloadMultiple("l1", "*.txt");
		c.DownloadMultiple("l2", Bins);
		c.DownloadMultiple("l3", dir, "*", true);
		c.DownloadMultiple("l4", dir, Bins, false);
		c.DownloadDirectory("l5", "s.d");
		c.RecursiveOperations.Get(local + "/l6", dir + "/s.d/deep", true);
		Assert.Equal(dir, c.ServerDirectory);
		Same(path, local + "/l1", "a.txt");
		Same(path, local + "/l2", "b.bin");
		Same(path, local + "/l3", All);
		Same(path, local + "/l4", "b.bin");
		Same(path + "/s.d", local + "/l5", "c.txt", "deep/d.bin");
		Same(path + "/s.d/deep", local + "/l6", "d.bin");
	}

	[Fact]
	public void DownloadSkipsNameOutsideTarget()
	{
		string local = Servers.TempDir(), dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		File.WriteAllText(path + "/x", "x");
		// ProFTPD lists this name as two lines, the second an entry named ".."
		File.WriteAllText(path + "/x\n-rw-r--r-- 1 0 0 1 Jan 1 2020 ..", "y");
		using ExFTPConnection c = Servers.Connected();
		c.ServerDirectory = dir;
		c.DownloadMultiple(local + "/t", "*");
		Assert.Equal(new[] { "t/x" }, Names(local));
	}

	[Fact]
	public void DeleteMultipleFiles()
	{
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		foreach (string d in new[] { "x1", "x2", "x3", "x4" }) Tree(Path.Combine(path, d));
		using ExFTPConnection c = Servers.Connected();
		c.ServerDirectory = dir + "/x1";
		c.DeleteMultipleFiles("*.txt");
		c.ServerDirectory = dir + "/x2";
		c.DeleteMultipleFiles(Bins);
		c.ServerDirectory = dir;
		c.DeleteMultipleFiles("x3", "*.txt", true);
		c.DeleteMultipleFiles("x4", Bins, false);
		Assert.Equal(dir, c.ServerDirectory);
		Assert.Equal(All.Except(new[] { "a.txt" }).Order(), Names(path + "/x1"));
		Assert.Equal(All.Except(new[] { "b.bin" }).Order(), Names(path + "/x2"));
		Assert.Equal(new[] { "b.bin", "s.d/deep/d.bin" }, Names(path + "/x3"));
		Assert.Equal(All.Except(new[] { "b.bin" }).Order(), Names(path + "/x4"));
	}

	[Fact]
	public void DeleteDirectoryTree()
	{
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		Tree(path + "/t");
		using ExFTPConnection c = Servers.Connected();
		c.ServerDirectory = dir;
		List<FTPDirectoryEventArgs> done = new();
		bool veto = true;
		c.DeletingDirectory += (s, e) => e.Cancel = veto;
		c.DeletedDirectory += (s, e) => done.Add(e);
		c.DeleteDirectoryTree("t");
		Assert.True(Directory.Exists(path + "/t/s.d/deep"));
		veto = false;
		c.DeleteDirectoryTree("t");
		Assert.False(Directory.Exists(path + "/t"));
		Assert.Equal(dir, c.ServerDirectory);
		Exception ex = Assert.Throws<FTPException>(() => c.DeleteDirectoryTree("t"));
		Assert.Equal(new[] { true, false, false }, done.Select(e => e.Cancelled));
		Assert.Equal(new[] { null, null, ex }, done.Select(e => e.Exception));
		Assert.All(done, e => Assert.Equal("t", e.Directory));
	}

	[Fact]
	public void MultiTransferSleep()
	{
		string local = Tree(), dir = Servers.ServerDir(Servers.FtpRoot, out _);
		using ExFTPConnection c = Servers.Connected();
		c.ServerDirectory = dir;
		c.MultiTransferSleepEnabled = true;
		c.MultiTransferCountBeforeSleep = 1;
		c.MultiTransferSleepTime = 1;
		Stopwatch t = Stopwatch.StartNew();
		c.UploadMultiple(local, "*");
		Assert.True(t.ElapsedMilliseconds >= 1000);
	}

	[Theory]
	[InlineData("*.txt", "a.txt", true)]
	[InlineData("*.txt", "a.txt.gz", false)]
	[InlineData("a?c", "abc", true)]
	[InlineData("a?c", "ac", false)]
	[InlineData("a.c", "abc", false)]
	[InlineData("a+", "a+", true)]
	public void Wildcard(string wildcard, string name, bool match) =>
		Assert.Equal(match, new WildcardFilter(wildcard).Accept(new FTPFile(name, 0, false, DateTime.Now)));

	[Theory]
	[InlineData("a.TXT", true)]
	[InlineData("a.bin", false)]
	[InlineData("txt", false)]
	public void IsASCII(string name, bool ascii) => Assert.Equal(ascii, FileTypes.IsASCII(new FileInfo(name)));
}
