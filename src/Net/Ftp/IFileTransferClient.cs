using System.Text;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// What a connection and the recursive operations need of a file transfer client.
	/// </summary>
	public interface IFileTransferClient
	{
		/// <summary>The server's name or address.</summary>
		string RemoteHost { get; set; }

		/// <summary>The server's port.</summary>
		int ControlPort { get; set; }

		/// <summary>True while connected.</summary>
		bool IsConnected { get; }

		/// <summary>ASCII or binary transfers.</summary>
		FTPTransferType TransferType { get; set; }

		/// <summary>True if a failed download removes its partial local file.</summary>
		bool DeleteOnFailure { get; set; }

		/// <summary>Encoding of ASCII data.</summary>
		Encoding DataEncoding { get; set; }

		/// <summary>Size of the transfer buffer in bytes.</summary>
		int TransferBufferSize { get; set; }

		/// <summary>Bytes between BytesTransferred events.</summary>
		long TransferNotifyInterval { get; set; }

		/// <summary>True if listings raise BytesTransferred.</summary>
		bool TransferNotifyListings { get; set; }

		/// <summary>Raised as a transfer goes on.</summary>
		event BytesTransferredHandler BytesTransferred;

		/// <summary>Connects to the server.</summary>
		void Connect();

		/// <summary>Ends the session and closes the connection.</summary>
		void Quit();

		/// <summary>The current remote directory.</summary>
		string Pwd();

		/// <summary>Changes the remote directory.</summary>
		void ChDir(string dir);

		/// <summary>Changes to the parent remote directory.</summary>
		void CdUp();

		/// <summary>Names in the current remote directory.</summary>
		string[] Dir();

		/// <summary>Entries of a remote directory, or of the current one for "".</summary>
		FTPFile[] DirDetails(string dirname);

		/// <summary>Creates a remote directory.</summary>
		void MkDir(string dir);

		/// <summary>Removes an empty remote directory.</summary>
		void RmDir(string dir);

		/// <summary>Deletes a remote file.</summary>
		void Delete(string remoteFile);

		/// <summary>Downloads a remote file to a local path.</summary>
		void Get(string localPath, string remoteFile);

		/// <summary>Uploads a local file.</summary>
		void Put(string localPath, string remoteFile);

		/// <summary>Uploads a local file, appending when asked.</summary>
		void Put(string localPath, string remoteFile, bool append);

		/// <summary>Size of a remote file.</summary>
		long Size(string remoteFile);

		/// <summary>Makes the next Get or Put continue from what is already there.</summary>
		void Resume();

		/// <summary>Stops the running transfer.</summary>
		void CancelTransfer();
	}
}
