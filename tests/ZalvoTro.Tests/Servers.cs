// Test helpers: the test servers' settings (from tests/run) and a connect that begins behind the licence check.
using System.Reflection;
using EnterpriseDT.Net.Ftp;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvoTro.Tests;

static class Servers
{
	static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

	public static readonly string Host = Env("ZT_FTP_HOST", "127.0.0.1");
	public static readonly int FtpPort = int.Parse(Env("ZT_FTP_PORT", "2121"));
	public static readonly int Ftp2Port = int.Parse(Env("ZT_FTP2_PORT", "2122"));
	public static readonly string FtpRoot = Env("ZT_FTP_ROOT", null);
	public static readonly string Ftp2Root = Env("ZT_FTP2_ROOT", null);
	public static readonly string User = Env("ZT_USER", "test");
	public static readonly string Password = Env("ZT_PASSWORD", "test123");
	public static readonly int SocksPort = int.Parse(Env("ZT_SOCKS_PORT", "1080"));
	public static readonly int HttpProxyPort = int.Parse(Env("ZT_HTTP_PROXY_PORT", "8888"));
	public static readonly string ProxyUser = Env("ZT_PROXY_USER", "proxyuser");
	public static readonly string ProxyPassword = Env("ZT_PROXY_PASSWORD", "proxypass");
	public static readonly int HttpPort = int.Parse(Env("ZT_HTTP_PORT", "8080"));
	public static readonly string HttpRoot = Env("ZT_HTTP_ROOT", null);

	/// <summary>A connection to ProFTPD (or the given port), not yet connected.</summary>
	public static ExFTPConnection NewConnection(int port = 0) => new ExFTPConnection
	{
		ServerAddress = Host, ServerPort = port == 0 ? FtpPort : port, UserName = User, Password = Password,
		RetryDelay = 0
	};

	/// <summary>
	/// FTPConnection.Connect called past ExFTPConnection's override, with the active client's
	/// licence marked accepted by reflection, so no licence check runs: tests begin behind it.
	/// </summary>
	public static void ConnectBehindLicence(FTPConnection connection)
	{
		const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
		object client = typeof(FTPConnection).GetProperty("ActiveClient", hidden)!.GetValue(connection)!;
		object licence = client.GetType().GetField("license", hidden)!.GetValue(client)!;
		licence.GetType().GetField("accepted", hidden)!.SetValue(licence, true);
		IntPtr connect = typeof(FTPConnection).GetMethod("Connect").MethodHandle.GetFunctionPointer();
		((Action)Activator.CreateInstance(typeof(Action), connection, connect))();
	}

	/// <summary>Connected to ProFTPD (or the given port).</summary>
	public static ExFTPConnection Connected(int port = 0)
	{
		ExFTPConnection c = NewConnection(port);
		ConnectBehindLicence(c);
		return c;
	}

	/// <summary>A new empty local directory.</summary>
	public static string TempDir()
	{
		string dir = Path.Combine(Path.GetTempPath(), "zt-" + Guid.NewGuid().ToString("N")[..8]);
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>A new directory under a server's root, made by the test itself; its name on the server.</summary>
	public static string ServerDir(string root, out string path)
	{
		string name = "d" + Guid.NewGuid().ToString("N")[..8];
		path = Path.Combine(root, name);
		Directory.CreateDirectory(path);
		File.SetUnixFileMode(path, (UnixFileMode)0x1ff);
		return "/" + name;
	}
}
