namespace EnterpriseDT.Net.Ftp
{
	/// <summary>The protocol a connection uses.</summary>
	public enum FileTransferProtocol { FTP, HTTP }

	/// <summary>How file data is sent: ASCII converts line endings, BINARY sends bytes as they are.</summary>
	public enum FTPTransferType { ASCII, BINARY }

	/// <summary>Who opens the data connection: the client (PASV) or the server (ACTIVE).</summary>
	public enum FTPConnectMode { PASV, ACTIVE }
}
