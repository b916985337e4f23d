using EnterpriseDT.Net.Ftp;
using Xunit;

namespace ZalvoTro.Tests;

public class SyncTests
{
	static string Put(string dir, string rel, string text)
	{
		string p = Path.Combine(dir, rel);
		Directory.CreateDirectory(Path.GetDirectoryName(p));
		File.WriteAllText(p, text);
		return p;
	}

	static void Tree(string dir)
	{
		Put(dir, "a.txt", "one");
		Put(dir, "sub/b.txt", "two");
		Put(dir, "sub/deep/c.txt", "three");
		foreach (string d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories))
			File.SetUnixFileMode(d, (UnixFileMode)0x1ff);
	}

	static readonly string[] All = { "a.txt", "sub/b.txt", "sub/deep/c.txt" };

	[Fact]
	public void SynchronizeLocalToServer()
	{
		string root = Servers.TempDir(), up = Path.Combine(root, "up");
		Tree(up);
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		Put(path, "old.txt", "x");
		Put(path, "olddir/x.txt", "x");
		File.SetUnixFileMode(Path.Combine(path, "olddir"), (UnixFileMode)0x1ff);
		using ExFTPConnection c = Servers.NewConnection();
		c.LocalDirectory = root;
		Servers.ConnectBehindLicence(c);
		Assert.Equal(All, c.Synchronize("up", dir).FilesTransferred.Order());
		Assert.Equal("three", File.ReadAllText(Path.Combine(path, "sub/deep/c.txt")));
		Assert.True(File.Exists(Path.Combine(path, "old.txt")));
		FTPSyncResults r = c.Synchronize("up", dir, new FTPSyncRules { DeleteIfSourceAbsent = true });
		Assert.Empty(r.FilesTransferred);
		Assert.Equal(new[] { "old.txt", "olddir" }, r.FilesDeleted.Order());
		Assert.False(File.Exists(Path.Combine(path, "old.txt")) || Directory.Exists(Path.Combine(path, "olddir")));
		string b = Put(up, "sub/b.txt", "TWO");
		File.SetLastWriteTime(b, DateTime.Now.AddMinutes(5));
		Assert.Equal(new[] { "sub/b.txt" }, c.Synchronize("up", dir).FilesTransferred);
		Assert.Equal("TWO", File.ReadAllText(Path.Combine(path, "sub/b.txt")));
	}

	[Fact]
	public void SynchronizeServerToLocal()
	{
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		Tree(path);
		// a LocalDirectory relative to the current directory
		string local = Directory.CreateDirectory(Path.GetRandomFileName()).FullName;
		Put(local, "old.txt", "x");
		using ExFTPConnection c = Servers.NewConnection();
		c.LocalDirectory = Path.GetFileName(local);
		c.ServerDirectory = dir;
		c.DefaultSyncRules.Direction = FTPSyncDirection.ServerToLocal;
		c.DefaultSyncRules.DeleteIfSourceAbsent = true;
		Servers.ConnectBehindLicence(c);
		FTPSyncResults r = c.Synchronize();
		Assert.Equal(All, r.FilesTransferred.Order());
		Assert.Equal(new[] { "old.txt" }, r.FilesDeleted);
		Assert.Equal("three", File.ReadAllText(Path.Combine(local, "sub/deep/c.txt")));
		Assert.False(File.Exists(Path.Combine(local, "old.txt")));
		Assert.Empty(c.Synchronize(new FTPSyncRules { Direction = FTPSyncDirection.ServerToLocal }).FilesTransferred);
		string a = Put(path, "a.txt", "ONE");
		File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddMinutes(5));
		Assert.Equal(new[] { "a.txt" }, c.Synchronize().FilesTransferred);
		Assert.Equal("ONE", File.ReadAllText(Path.Combine(local, "a.txt")));
	}

	[Fact]
	public void SynchronizingCancelAndFileAction()
	{
		string local = Servers.TempDir();
		Tree(local);
		string dir = Servers.ServerDir(Servers.FtpRoot, out string path);
		using ExFTPConnection c = Servers.NewConnection();
		FTPSyncEventArgs done = null;
		c.Synchronized += (s, e) => done = e;
		FTPSyncEventHandler cancel = (s, e) => e.Cancel = true;
		c.Synchronizing += cancel;
		c.SynchronizingFile += (s, e) => { if (e.Path == "a.txt") e.Action = FTPSyncAction.None; };
		Servers.ConnectBehindLicence(c);
		Assert.Empty(c.Synchronize(local, dir).FilesTransferred);
		Assert.True(done.Cancelled);
		Assert.Empty(Directory.GetFileSystemEntries(path));
		c.Synchronizing -= cancel;
		FTPSyncResults r = c.Synchronize(local, dir);
		Assert.Same(r, done.Results);
		Assert.False(done.Cancelled);
		Assert.Equal(All[1..], r.FilesTransferred.Order());
		Assert.False(File.Exists(Path.Combine(path, "a.txt")));
	}

	[Fact]
	public void SynchronizedCarriesFailure()
	{
		string dir = Servers.ServerDir(Servers.FtpRoot, out _);
		using ExFTPConnection c = Servers.Connected();
		FTPSyncEventArgs done = null;
		c.Synchronized += (s, e) => done = e;
		FTPException ex = Assert.Throws<FTPException>(() => c.Synchronize(Servers.TempDir(), dir + "/none"));
		Assert.Same(ex, done.Exception);
		Assert.Null(done.Results);
	}

	[Theory]
	[InlineData(null, 0, true)]
	[InlineData(4L, 0, true)]
	[InlineData(3L, 1, true)]
	[InlineData(3L, 0, false)]
	[InlineData(3L, -1, false)]
	public void NeedsTransfer(long? destSize, int destMinutesOlder, bool expected)
	{
		FTPFile source = new FTPFile("f", 3, false, new DateTime(2026, 5, 1, 10, 20, 30));
		DateTime listed = new DateTime(2026, 5, 1, 10, 20, 0).AddMinutes(-destMinutesOlder);
		FTPFile dest = destSize == null ? null : new FTPFile("f", destSize.Value, false, listed);
		Assert.Equal(expected, FTPSynchronizer.NeedsTransfer(source, dest));
	}
}
