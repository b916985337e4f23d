/*
 * Adapts the abstract recursive walker to an IFileTransferClient by forwarding each primitive
 * (listing, directory changes, deletes, creates, transfers, transfer type) to the matching client
 * call, logging most calls first. The base class drives the recursion through these calls, so
 * every relative path it passes is resolved against the client's current working directory.
 */
using System;
using System.IO;

using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp {
	/// <summary> Encapsulates a <code>FTPClient</code> so that it provides recursive directory
	/// processing for File Transfer Protocol operations
	/// </summary>
	internal class ClientRecursiveOperations: AbstractRecursiveOperations {

		/// <summary> The client under interrogation</summary>
		private IFileTransferClient ftp;

		/// <summary> For logging</summary>
		static private Logger log = Logger.GetLogger("ClientRecursiveOperations");
		
		/// <summary>
		/// Walks change this client's working directory as they run, so other code sharing the
		/// client sees those changes.
		/// </summary>
		internal ClientRecursiveOperations(IFileTransferClient ftp) {
			this.ftp = ftp;
		}

		/// <summary>
		/// Base operations save this path and later pass it to ChangeWorkingDirectory to return
		/// where they began.
		/// </summary>
		internal override String GetCurrentWorkingDir() {
			return ftp.Pwd();
		}
		
		/// <summary>
		/// Receives an empty string to list the current directory, or a parent path when checking
		/// whether a directory exists.
		/// </summary>
		internal override FTPFile[] ClientDirDetails(String directory) {
			log.Debug("ClientDirDetails(" + directory + ")");
			return ftp.DirDetails(directory);
		}
		
		internal override String[] ClientDir() {
			log.Debug("ClientDir()");
			return ftp.Dir();
		}

		internal override FTPTransferType TransferType {
			get {
				return ftp.TransferType;
			}
			set {
				ftp.TransferType = value;
			}
		}

		/// <summary>
		/// Recursive helpers pair each change into a one-level child with this call.
		/// </summary>
		internal override void  ChangeWorkingDirectoryUp() {
			log.Debug("ChangeWorkingDirectoryUp()");
			ftp.CdUp();
		}
		
		internal override void  ChangeWorkingDirectory(String directory) {
			log.Debug("ChangeWorkingDirectory(" + directory + ")");
			ftp.ChDir(directory);
		}

		internal override void  DeleteFile(String filename) {
			log.Debug("DeleteFile(" + filename + ")");
			ftp.Delete(filename);
		}

		internal override void  DeleteDirectory(String directory) {
			log.Debug("DeleteDirectory(" + directory + ")");
			ftp.RmDir(directory);
		}
		
		internal override void  CreateDirectory(String directory) {
			log.Debug("CreateDirectory(" + directory + ")");
			ftp.MkDir(directory);
		}

		internal override void  DownloadFile(String path, String remotefile) {
			log.Debug("DownloadFile(" + path + "," + remotefile + ")");
			ftp.Get(path, remotefile);
		}
		
		internal override void  UploadFile(String path, String remotefile) {
			log.Debug("UploadFile(" + path + "," + remotefile + ")");
			ftp.Put(path, remotefile);
		}
	}
}
