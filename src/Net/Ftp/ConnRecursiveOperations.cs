using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Recursive operations over a connection's own methods, so each file transfer gets the
	/// connection's retries and integrity checks.
	/// </summary>
	internal class ConnRecursiveOperations : AbstractRecursiveOperations
	{
		/// <summary>The connection the operations run on.</summary>
		private ExFTPConnection connection;

		internal ConnRecursiveOperations(ExFTPConnection connection)
		{
			this.connection = connection;
		}

		internal override String GetCurrentWorkingDir()
		{
			// The directory comes from the connection's ServerDirectory property, not from a PWD
			// sent here.
			return connection.ServerDirectory;
		}

		internal override FTPFile[] ClientDirDetails(String directory)
		{
			return connection.GetFileInfos(directory);
		}

		internal override String[] ClientDir()
		{
			return connection.GetFiles();
		}

		internal override FTPTransferType TransferType
		{
			get { return connection.TransferType; }
			set { connection.TransferType = value; }
		}

		internal override void ChangeWorkingDirectoryUp()
		{
			connection.ChangeWorkingDirectoryUp();
		}

		internal override void ChangeWorkingDirectory(String directory)
		{
			connection.ChangeWorkingDirectory(directory);
		}

		internal override void DeleteFile(String filename)
		{
			connection.DeleteFile(filename);
		}

		internal override void DeleteDirectory(String directory)
		{
			connection.DeleteDirectory(directory);
		}

		internal override void CreateDirectory(String directory)
		{
			connection.CreateDirectory(directory);
		}

		internal override void DownloadFile(String path, String remotefile)
		{
			connection.DownloadFile(path, remotefile);
		}

		internal override void UploadFile(String path, String remotefile)
		{
			// The third argument is false, so each file replaces the server copy rather than being
			// appended to it.
			connection.UploadFile(path, remotefile, false);
		}
	}
}
