using System;
using System.IO;
using System.Collections;
using System.Threading;

using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.Ftp {

	/// <summary> <p>Provides recursive directory processing for file streaming operations.  This can
	/// be used to 'walk' a local tree for 'download to server' operations and vice
	/// versa.</p>
	/// 
	/// <p>Note that, currently, no validation of the recursion 'walk' is performed on
	/// the tree 'walked'.  Symbolically linked directories can cause infinite
	/// recursion.</p>
	/// 
	/// <p><b>Note:</b> This class can throttle itself periodically whilst performing
	/// operations in an attempt to save the connection from being dropped.
	/// Typically, an idle connection (typically > 15 - 30 mins) may be dropped by
	/// the FTP server as this is deemed an inefficient usage of server resources.
	/// Basic 'house keeping' and 'sanity' throttling is employed changing the size
	/// of the commands bursts at runtime using these properties:
	/// 
	/// <table>
	/// <tr>
	///    <th> Property </th>
	///    <th> Description </th>
	///    <th> Default </th>
	/// </tr>
	/// <tr>
	///    <th> countBeforeSleep </th>
	///    <td> Determines the number of operations that are performed before the
    ///         flow of operations is stopped for N seconds. <strong>Note:
    ///         This option refers to the number of "operations" (reads, getfirles, etc.), not the number
    ///         of files (which can be unlimited for each operation). 
	///    </td>
	///    <td> 100 </td>
	/// </tr>
	/// <tr>
	///    <th> sleepTime </th>
	///    <td> Determines the number of seconds the operations halt for when
	///         <code>countBeforeSleep</code> has been reached.  Processing of
	///         Directory and File operations do not use high bandwidth once per
	///         Directory or File.  The default is 60s (one minute).
	///    </td>
	///    <td> 60 </td>
	/// </tr>
	/// </table>
	/// 
	/// <code>SleepEnabled</code> can be used at runtime to enable or disable this behaviour.
	/// 
	/// </summary>
	public abstract class AbstractRecursiveOperations {

		/// <summary> Directory for current dir. </summary>
		private static readonly string CURRENT_DIR = ".";

		/// <summary> Directory for parent dir. </summary>
		private static readonly string PARENT_DIR = "..";

		/// <summary> For logging purposes </summary>
		private Logger log = Logger.GetLogger("RecursiveOperations");

		/// <summary> Flag for enabling/disabling sleeping in command bursts </summary>
		private bool sleepEnabled = false;

		/// <summary> Number of commands to perform before sleeping </summary>
		private int countBeforeSleep = 100;

		/// <summary> Time in secons to sleep </summary>
		private int sleepTime = 60;

		/// <summary> Current command counter </summary>
		private int currentCount = 0;

		/// <summary> Cancellation flag </summary>
		private bool cancel = false;

		/// <summary> Mutex for cancellation flag </summary>
		private Object cancelMutex = new Object();

		/// <summary> Default constructor for subclasses.</summary>
		protected AbstractRecursiveOperations() {
		}

		/// <summary> Get the list of remote files on the current remote directory</summary>
		internal abstract FTPFile[] ClientDirDetails(String directory);
		
		/// <summary> Get the list of remote filenames on the current remote directory</summary>
		internal abstract String[] ClientDir();

		/// <summary> Set the transfer type</summary>
		internal abstract FTPTransferType TransferType{get; set;}
		
		/// <summary> Move to the parent directory of the current remote directory</summary>
		internal abstract void ChangeWorkingDirectoryUp();

		/// <summary> Return the absolute current remote directory</summary>
		internal abstract String GetCurrentWorkingDir();
		
		/// <summary> Move to the specified directory on the remote server</summary>
		internal abstract void ChangeWorkingDirectory(String directory);

		/// <summary> Delete the specified remote file</summary>
		internal abstract void DeleteFile(String filename);

		/// <summary> Delete the specified remote directory - should be empty</summary>
		internal abstract void DeleteDirectory(String directory);

		/// <summary> Create the specified remote directory</summary>
		internal abstract void CreateDirectory(String directory);

		/// <summary> Download a specified file from the current remote directory from the
		/// current remote directory to a local directory
		/// </summary>
		internal abstract void DownloadFile(String path, String remotefile);
		
		/// <summary> Upload a specified file in the local directory to the remote directory</summary>
		internal abstract void UploadFile(String path, String remotefile);

		/// <summary> Set the interval at which the recursive operations pause to allow the
		/// primary (control) connection time to perform a no-op or reset the
		/// connection.
		/// </summary>
		/// <param name="countBeforeSleep">- The number of operations before we pause
		///
		/// </param>
		public int CountBeforeSleep {
			get {
				return countBeforeSleep;
			}
			
			set {
				countBeforeSleep = value;
			}
			
		}

		/// <summary> Set whether the recursive operations instance should sleep to save
		/// the primary (control) connection from being dropped by the remote
		/// system.
		/// </summary>
		/// <param name="sleepEnabled">- Should we pause?
		///
		/// </param>
		public bool SleepEnabled {

			get{
				return sleepEnabled;
			}
			
			set {
				sleepEnabled = value;
			}
		}

		/// <summary> Set the time in seconds for the recursive operations instance should
		/// sleep to save the primary (control) connection from being dropped by
		/// the remote system.
		/// </summary>
		/// <param name="sleepTime">- How long should we pause for?
		///
		/// </param>
		public int SleepTime {

			get{
				return sleepTime;
			}
			
			set {
				sleepTime = value;
			}
			
		}

		/// <summary> Perform a recursive listing of the specified remote directory</summary>
		public FTPFile[] DirDetails(String remoteDir) {
			log.Debug("DirDetails(" + remoteDir + ")");
			// A null wildcard is passed on and later replaced by an empty listing argument, so
			// this lists every entry.
			return DirDetails(remoteDir, null);
		}
		
		/// <summary> Perform a recursive listing of the specified remote directory</summary>
		public FTPFile[] DirDetails(String remoteDir, String wildcard) {
			log.Debug("DirDetails(" + remoteDir + "," + wildcard + ")");
			
			// Only a real directory name causes a change of directory; null, blank or "." lists
			// the current remote directory and leaves it unchanged.
			bool changeDir = remoteDir != null && remoteDir.Trim().Equals("") == false && remoteDir.Equals(CURRENT_DIR) == false;
			// Captured before any change of directory so the absolute path can be restored after
			// the recursion, whatever depth it reached.
			String current = GetCurrentWorkingDir();
			
			if (changeDir) {
				ChangeWorkingDirectory(remoteDir);
			}
			
			// The wildcard is sent as the listing argument, so the server does the filtering and
			// subdirectories that do not match are never visited.
			FTPFile[] children = DirDetailsInternal(wildcard != null?wildcard:"");
			
			foreach (FTPFile f in children) {
				PauseIfRequired();
				CheckForCancel();
				
				// "." and ".." entries are skipped because following them would recurse forever.
				if (f.Dir && IsValidDir(f.Name)) {
					// its a dir, get the children
					f.Children = DirDetails(f.Name, wildcard);
					// The size the listing gave for the directory entry itself is not counted.
					f.Size = 0;
					foreach (FTPFile child in f.Children) {
						// A directory's size becomes the sum of its children, so each level
						// reports the total bytes below it; for example, files of 10 and 20 bytes
						// give a parent size of 30.
						f.Size += child.Size;
					}
				}
			}
			
			if (changeDir) {
				// Returning by absolute path rather than moving up keeps the caller's directory
				// correct even when remoteDir had several path components.
				ChangeWorkingDirectory(current);
			}
			
			return children;
		}
		
		
		/// <summary> Perform a recursive listing of the specified remote directory</summary>
		private FTPFile[] DirDetailsInternal(String remoteDir, String wildcard) {
			ChangeWorkingDirectory(remoteDir);
			
			FTPFile[] children = DirDetailsInternal(wildcard != null?wildcard:"");
			
			foreach (FTPFile f in children) {
				PauseIfRequired();
				CheckForCancel();
				
				if (f.Dir && IsValidDir(f.Name)) {
					// its a dir, get the children
					f.Children = DirDetailsInternal(f.Name, wildcard);
					foreach (FTPFile child in f.Children) {
						f.Size += child.Size;
					}
				}
			}
			
			// Moving up one level only restores the caller's directory when remoteDir is a single
			// name, which holds for the child names passed during recursion.
			ChangeWorkingDirectoryUp();
			
			return children;
		}
		
		/// <summary> Perform a recursive listing of the specified local directory</summary>
		public FTPFile[] LocalDirDetails(String localDir, bool includeSubdirectories) {
			log.Debug("LocalDirDetails(" + localDir + "," + includeSubdirectories + ")");
			
			ArrayList l = new ArrayList();
			
			// just the files first
			String[] files = Directory.GetFiles(localDir);
			// Paths from Directory.GetFiles are usually already full, and Path.Combine returns the
			// second argument unchanged when it is rooted.
			for (int i = 0; i < files.Length; i++) {
				FileInfo fi = new FileInfo(Path.Combine(localDir, files[i]));
				l.Add(new FTPFile(fi.Name, fi.Length, false, fi.LastWriteTime, fi.FullName));
			}
			
			if (includeSubdirectories) {
				String[] children = Directory.GetDirectories(localDir);
				for (int i = 0; i < children.Length; i++) {
					// Cancellation is checked once per subdirectory here, not per file, so a
					// directory with many files is listed without interruption.
					CheckForCancel();
					DirectoryInfo di = new DirectoryInfo(Path.Combine(localDir, children[i]));
					FTPFile f = new FTPFile(di.Name, 0, true, di.LastWriteTime, di.FullName);
					// Local recursion does not count as a server operation and never pauses.
					f.Children = LocalDirDetails(di.FullName, true);
					foreach (FTPFile child in f.Children) {
						f.Size += child.Size;
					}
					l.Add(f);
				}
			}
			
			return (FTPFile[]) l.ToArray(typeof(FTPFile));
		}
		
		/// <summary> Delete the specified remote directory recursively</summary>
		public void  Delete(String remoteDir) {
			log.Debug("Delete(" + remoteDir + ")");
			
			// deleteting remoteDir
			FTPFile[] children = DirDetailsInternal(remoteDir);
			String current = GetCurrentWorkingDir();
			
			ChangeWorkingDirectory(remoteDir);
			
			foreach (FTPFile child in children) {
				CheckForCancel();
				
				// Files are checked against "." and ".." too, because a listing may return them as
				// plain entries.
				if (IsValidDir(child.Name)) {
					if (child.Dir) {
						DeleteInternal(child.Name);
					}
					else {
						DeleteFile(child.Name);
					}
				}
			}
			
			// Going back to the starting directory before deleting is required because a server
			// cannot remove the current working directory.
			ChangeWorkingDirectory(current);
			// This runs only after every child is gone, since DeleteDirectory expects an empty
			// directory.
			DeleteDirectory(remoteDir);
		}
		
		
		/// <summary> Delete the specified remote directory recursively</summary>
		private void  DeleteInternal(String remoteDir) {
			// deleteting remoteDir
			FTPFile[] children = DirDetailsInternal(remoteDir);
			
			ChangeWorkingDirectory(remoteDir);
			
			foreach (FTPFile child in children) {
				CheckForCancel();
				
				if (IsValidDir(child.Name)) {
					if (child.Dir) {
						DeleteInternal(child.Name);
					}
					else {
						DeleteFile(child.Name);
					}
				}
			}
			
			// Moves back to the parent so remoteDir is no longer the working directory and can be
			// removed by its relative name.
			ChangeWorkingDirectoryUp();
			DeleteDirectory(remoteDir);
		}
		
		/// <summary> Delete the files from the current remote directory</summary>
		public void  DeleteFilesCurrentDir(String wildcard) {
			log.Debug("DeleteFilesCurrentDir(" + wildcard + ")");
			
			WildcardFilter filter = new WildcardFilter(wildcard);
			DeleteFilesCurrentDir(new FileFilter(filter.Accept));
		}
		
		/// <summary> Delete the files from the current remote directory</summary>
		public void  DeleteFilesCurrentDir(FileFilter filter) {
			// deleteting remoteDir
			FTPFile[] children = DirDetailsInternal("");
			
			foreach (FTPFile child in children) {
				CheckForCancel();
				
				// Directories are never removed here, even when the filter accepts them.
				if (!child.Dir && filter(child)) {
					DeleteFile(child.Name);
				}
			}
		}

		/// <summary> Delete the remote files recursively</summary>
		public void  DeleteFiles(String remoteDir, String wildcard, bool recurse) {
			log.Debug("DeleteFiles(" + remoteDir + "," + wildcard + "," + recurse + ")");
			
			WildcardFilter filter = new WildcardFilter(wildcard);
			DeleteFiles(remoteDir, new FileFilter(filter.Accept), recurse);
		}
		
		/// <summary> Delete the remote files recursively</summary>
		public void  DeleteFiles(String remoteDir, FileFilter filter, bool recurse) {
			// filter.ToString() throws on a null filter before anything is deleted.
			log.Debug("DeleteFiles(" + remoteDir + "," + filter.ToString() + "," + recurse + ")");
			
			bool changeDir = remoteDir != null && remoteDir.Trim().Equals("") == false && remoteDir.Equals(CURRENT_DIR) == false;
			
			if (!recurse) {
				String current = GetCurrentWorkingDir();
				
				if (changeDir) {
					ChangeWorkingDirectory(remoteDir);
				}
				
				DeleteFilesCurrentDir(filter);
				
				if (changeDir) {
					ChangeWorkingDirectory(current);
				}
			}
			else  {
				// With recurse set, the recursive overload is used, which deletes matching files
				// in all subdirectories but keeps every directory.
				DeleteFiles(remoteDir, filter);
			}
		}

		/// <summary> Delete the remote files recursively</summary>
		public void  DeleteFiles(String remoteDir, String wildcard) {
			log.Debug("DeleteFiles(" + remoteDir + "," + wildcard + ")");
			
			WildcardFilter filter = new WildcardFilter(wildcard);
			DeleteFiles(remoteDir, new FileFilter(filter.Accept));
		}
		
		/// <summary> Delete the remote files recursively</summary>
		public void  DeleteFiles(String remoteDir, FileFilter filter) {
			log.Debug("DeleteFiles(" + remoteDir + "," + filter.ToString() + ")");
			
			bool changeDir = remoteDir != null && remoteDir.Trim().Equals("") == false && remoteDir.Equals(CURRENT_DIR) == false;
			String current = GetCurrentWorkingDir();
			
			if (changeDir) {
				ChangeWorkingDirectory(remoteDir);
			}
			
			FTPFile[] children = DirDetailsInternal("");
			
			foreach (FTPFile f in children) {
				CheckForCancel();
				
				if (IsValidDir(f.Name)) {
					if (f.Dir) {
						// Subdirectories are always entered whatever the filter says; the filter
						// is applied only to files.
						DeleteFilesInternal(f.Name, filter);
					}
					else {
						if (filter(f)) {
							DeleteFile(f.Name);
						}
					}
				}
			}
			
			if (changeDir) {
				ChangeWorkingDirectory(current);
			}
		}
		
		/// <summary> Delete the remote files recursively</summary>
		private void  DeleteFilesInternal(String remoteDir, FileFilter filter) {
			ChangeWorkingDirectory(remoteDir);
			
			FTPFile[] children = DirDetailsInternal("");
			
			foreach (FTPFile f in children) {
				CheckForCancel();
				
				if (IsValidDir(f.Name)) {
					if (f.Dir) {
						DeleteFilesInternal(f.Name, filter);
					}
					else {
						if (filter(f)) {
							DeleteFile(f.Name);
						}
					}
				}
			}
			
			// Assumes remoteDir was a single level, as it is for names taken from a listing.
			ChangeWorkingDirectoryUp();
		}

		/// <summary> Download files from the current remote dir.</summary>
		public void  GetFilesFromCurrentDir(String localDir, String wildcard, bool detectTransferMode) {
			log.Debug("GetFilesFromCurrentDir(" + localDir + "," + wildcard + "," + detectTransferMode + ")");
			WildcardFilter filter = new WildcardFilter(wildcard);
			GetFilesFromCurrentDir(localDir, new FileFilter(filter.Accept), detectTransferMode);
		}

		/// <summary> Download files from the current remote dir.</summary>
		public void  GetFilesFromCurrentDir(String localDir, FileFilter filter, bool detectTransferMode) {
			log.Debug("GetFilesFromCurrentDir(" + localDir + "," + filter.ToString() + "," + detectTransferMode + ")");
			// The local target is created first so each download has a directory to write into;
			// Create does nothing if it already exists.
			DirectoryInfo dir = new DirectoryInfo(localDir);
			dir.Create();
			FTPFile[] children = DirDetailsInternal("");
			
			foreach (FTPFile f in children) {
				PauseIfRequired();
				CheckForCancel();
				
				// Only files are downloaded; subdirectories in the current remote directory are
				// ignored.
				if (!f.Dir && filter(f)) {
					GetFile(dir.FullName, f.Name, detectTransferMode);
				}
			}
		}

		/// <summary> Download the remote files recursively</summary>
		public void  Get(String localDir, String remoteDir, bool detectTransferMode) {
			log.Debug("Get(" + localDir + "," + remoteDir + "," + detectTransferMode + ")");
			
			DirectoryInfo dir = new DirectoryInfo(localDir);
			// Parent is null for a root directory such as a drive root, so this line throws for
			// one.
			String parent = dir.Parent.FullName;
			String current = GetCurrentWorkingDir();
			
			// GetDir rebuilds the local path from the parent and the name, so the downloaded tree
			// lands in localDir itself.
			GetDir(parent, dir.Name, remoteDir, null, detectTransferMode);
			ChangeWorkingDirectory(current);
		}

		/// <summary> Download the remote files recursively</summary>
		public void  Get(String localDir, String remoteDir, String wildcard, bool detectTransferMode) {
			log.Debug("Get(" + localDir + "," + remoteDir + "," + wildcard + "," + detectTransferMode + ")");
			
			WildcardFilter filter = new WildcardFilter(wildcard);
			Get(localDir, remoteDir, new FileFilter(filter.Accept), detectTransferMode);
		}
		
		/// <summary> Download the remote files recursively</summary>
		public void  Get(String localDir, String remoteDir, FileFilter filter, bool detectTransferMode) {
			log.Debug("Get(" + localDir + "," + remoteDir + "," + filter.ToString() + "," + detectTransferMode + ")");
			
			DirectoryInfo dir = new DirectoryInfo(localDir);
			String parent = dir.Parent.FullName;
			String current = GetCurrentWorkingDir();
			
			GetDir(parent, dir.Name, remoteDir, filter, detectTransferMode);
			// GetDir moves up one level, which is not where a remoteDir of several levels began.
			ChangeWorkingDirectory(current);
		}

		/// <summary> Download the remote files recursively</summary>
		public void  Get(String localDir, String remoteDir, String wildcard, bool detectTransferMode, bool recurse) {
			log.Debug("Get(" + localDir + "," + remoteDir + "," + wildcard + "," + detectTransferMode + "," + recurse + ")");
			
			WildcardFilter filter = new WildcardFilter(wildcard);
			Get(localDir, remoteDir, new FileFilter(filter.Accept), detectTransferMode, recurse);
		}
		
		/// <summary> Download the remote files recursively</summary>
		public void  Get(String localDir, String remoteDir, FileFilter filter, bool detectTransferMode, bool recurse) {
			log.Debug("Get(" + localDir + "," + remoteDir + "," + filter.ToString() + "," + detectTransferMode + "," + recurse + ")");
			
			if (!recurse) {
				bool changeDir = remoteDir != null && remoteDir.Trim().Equals("") == false && remoteDir.Equals(CURRENT_DIR) == false;
				String current = GetCurrentWorkingDir();
				
				if (changeDir) {
					ChangeWorkingDirectory(remoteDir);
				}
				
				GetFilesFromCurrentDir(localDir, filter, detectTransferMode);
				
				if (changeDir) {
					ChangeWorkingDirectory(current);
				}
			}
			else {
				// With recurse set, this goes through the filtered recursive overload, where the
				// filter also decides which subdirectories are entered.
				Get(localDir, remoteDir, filter, detectTransferMode);
			}
		}
		
		/// <summary> Put the files into the current remote directory</summary>
		public void  PutFilesIntoCurrentDir(String localDir, String wildcard, bool detectTransferMode) {
			log.Debug("PutFilesIntoCurrentDir(" + localDir + "," + wildcard + "," + detectTransferMode + ")");
			
			WildcardFilter filter = new WildcardFilter(wildcard);
			PutFilesIntoCurrentDir(localDir, new FileFilter(filter.Accept), detectTransferMode);
		}

		/// <summary> Put the files into the current remote directory</summary>
		public void  PutFilesIntoCurrentDir(String localDir, FileFilter filter, bool detectTransferMode) {
			log.Debug("PutFilesIntoCurrentDir(" + localDir + "," + filter.ToString() + detectTransferMode + ")");
			
			DirectoryInfo dir = new DirectoryInfo(localDir);
			
			// Only the top level of localDir is read; its subdirectories are not uploaded.
			FileInfo[] files = GetLocalFiles(dir, filter);
			for (int i = 0; i < files.Length; i++) {
				PauseIfRequired();
				CheckForCancel();
				
				PutFile(files[i], detectTransferMode);
			}
		}
		
		/// <summary> Put the local files recursively</summary>
		public void  Put(String localDir, String remoteDir, bool detectTransferMode) {
			log.Debug("Put(" + localDir + "," + remoteDir + "," + detectTransferMode + ")");
			
			DirectoryInfo dir = new DirectoryInfo(localDir);
			String current = GetCurrentWorkingDir();
			
			PutDir(dir, remoteDir, null, detectTransferMode);
			ChangeWorkingDirectory(current);
		}

		/// <summary> Put the local files recursively</summary>
		public void  Put(String localDir, String remoteDir, String wildcard, bool detectTransferMode) {
			log.Debug("Put(" + localDir + "," + remoteDir + "," + wildcard + "," + detectTransferMode + ")");
			
			WildcardFilter filter = new WildcardFilter(wildcard);
			Put(localDir, remoteDir, new FileFilter(filter.Accept), detectTransferMode);
		}
		
		/// <summary> Put the local files recursively</summary>
		public void  Put(String localDir, String remoteDir, FileFilter filter, bool detectTransferMode) {
			log.Debug("Put(" + localDir + "," + remoteDir + "," + filter.ToString() + "," + detectTransferMode + ")");
			
			DirectoryInfo dir = new DirectoryInfo(localDir);
			String current = GetCurrentWorkingDir();
			
			PutDir(dir, remoteDir, filter, detectTransferMode);
			// PutDir moves up one level, which is not where a remoteDir of several levels began.
			ChangeWorkingDirectory(current);
		}

		/// <summary> Put the local files recursively.</summary>
		public void  Put(String localDir, String remoteDir, String wildcard, bool detectTransferMode, bool recurse) {
			log.Debug("Put(" + localDir + "," + remoteDir + "," + wildcard + "," + detectTransferMode + "," + recurse + ")");
			
			WildcardFilter filter = new WildcardFilter(wildcard);
			Put(localDir, remoteDir, new FileFilter(filter.Accept), detectTransferMode, recurse);
		}
		
		/// <summary> Put the local files recursively.</summary>
		public void  Put(String localDir, String remoteDir, FileFilter filter, bool detectTransferMode, bool recurse) {
			log.Debug("Put(" + localDir + "," + remoteDir + "," + filter.ToString() + "," + detectTransferMode + "," + recurse + ")");
			
			if (!recurse) {
				bool changeDir = remoteDir != null && remoteDir.Trim().Equals("") == false && remoteDir.Equals(CURRENT_DIR) == false;
				String current = GetCurrentWorkingDir();
				
				if (changeDir) {
					ChangeWorkingDirectory(remoteDir);
				}
				
				PutFilesIntoCurrentDir(localDir, filter, detectTransferMode);
				
				if (changeDir) {
					ChangeWorkingDirectory(current);
				}
			}
			else {
				Put(localDir, remoteDir, filter, detectTransferMode);
			}
		}
		
		/// <summary> Cancel any running directory operation.  This will cause any in-progress
		/// transfers to fail and throw a <code>FTPTransferCancelledException</code>
		/// </summary>
		public void  Cancel() {
			// This only sets the flag; the running operation stops at its next cancellation check,
			// so a transfer already in progress runs to its end.
			cancel = true;
		}

		internal void  IncrementTransferCount() {
			// Lets subclasses count extra server operations toward the pause threshold.
			currentCount++;
		}
		
		/// <summary> Put the local directory and files recursively</summary>
		private void  PutDir(DirectoryInfo dir, String remoteDir, FileFilter filter, bool detectTransferMode) {
			// Null, empty or "." means uploading into the current remote directory, which is
			// neither created nor left afterwards.
			bool removeDirOnCompletion = remoteDir != null && remoteDir.Equals("") == false && remoteDir.Equals(CURRENT_DIR) == false;
			
			// check if dir exists on the remote version
			if (removeDirOnCompletion) {
				// Existence is checked against a name listing of the current directory, and that
				// listing also counts toward the pause threshold.
				if (!DirExists(remoteDir)) {
					CreateDirectory(remoteDir);
				} else {
					log.Debug("'" + remoteDir + "' already exists - not creating");
				}
				// Changing in before the recursion makes each child directory name resolve
				// relative to remoteDir.
				ChangeWorkingDirectory(remoteDir);
			}
			
			// The filter is applied to directory names as well, so a wildcard meant for files can
			// stop whole subtrees from being uploaded.
			DirectoryInfo[] localdirs = GetLocalDirs(dir, filter);
			
			for (int i = 0; i < localdirs.Length; i++) {
				PauseIfRequired();
				CheckForCancel();
				
				if (IsValidDir(localdirs[i].Name))
					PutDir(localdirs[i], localdirs[i].Name, filter, detectTransferMode);
			}
			
			FileInfo[] files = GetLocalFiles(dir, filter);

			for (int i = 0; i < files.Length; i++) {
				PauseIfRequired();
				CheckForCancel();
				
				PutFile(files[i], detectTransferMode);
			}
			
			if (removeDirOnCompletion) {
				// Move up only when a directory was entered, so an upload into the current
				// directory leaves the working directory unchanged.
				ChangeWorkingDirectoryUp();
			}
		}

		/// <summary> Get the FTPFile(s) within a specified directory</summary>
		private FileInfo[] GetLocalFiles(DirectoryInfo dir, FileFilter filter) {
			ArrayList l = new ArrayList();
			
			// just the files first
			FileInfo[] files = dir.GetFiles();
			
			for (int i = 0; i < files.Length; i++) {
				CheckForCancel();
				// A temporary FTPFile is built only so the same FileFilter delegate can test local
				// files.
				FTPFile f = new FTPFile(files[i].Name, files[i].Length, false, files[i].LastWriteTime);
				if (filter == null || filter(f))
					l.Add(files[i]);
			}
			
			return (FileInfo[]) l.ToArray(typeof(FileInfo));
		}
		
		/// <summary> Get the FTPFile(s) within a specified directory</summary>
		private DirectoryInfo[] GetLocalDirs(DirectoryInfo dir, FileFilter filter) {
			ArrayList l = new ArrayList();
			
			DirectoryInfo[] dirs = dir.GetDirectories();
			
			for (int i = 0; i < dirs.Length; i++) {
				CheckForCancel();
				FTPFile f = new FTPFile(dirs[i].Name, 0, true, dirs[i].LastWriteTime);
				if (filter == null || filter(f))
					l.Add(dirs[i]);
			}
			
			return (DirectoryInfo[]) l.ToArray(typeof(DirectoryInfo));
		}

		/// <summary> Determines whether the directory exists</summary>
		private bool DirExists(String remoteDir) {
			int slash = remoteDir.LastIndexOf('/');
			if (slash >= 0) {
				// A path is looked for by its last name in the listing of the directory above it.
				currentCount++;
				String name = remoteDir.Substring(slash + 1);
				foreach (FTPFile f in ClientDirDetails(slash == 0 ? "/" : remoteDir.Substring(0, slash)))
					if (f.Dir && name.Equals(f.Name))
						return true;
				return false;
			}
			String[] dirs = ClientDir();
			// The count goes up once per listing call, not per entry returned.
			currentCount++;
			
			for (int i = 0;i < dirs.Length;i++) {
				// The comparison is exact and case-sensitive, so a name differing only in case is
				// treated as missing and a create is attempted.
				if (remoteDir.Equals(dirs[i]))
					return true;
			}
			
			return false;
		}
		
		/// <summary> Put the local file</summary>
		private void PutFile(FileInfo file, bool detectTransferMode) {
			// modify transfer type
			FTPTransferType currentTransferMode = TransferType;
			FTPTransferType newTransferMode = FTPTransferType.BINARY;
			if (detectTransferMode) {
				// Only the local file is inspected, and ASCII is chosen when it is classed as
				// text.
				if (FileTypes.IsASCII(file))
				{
					newTransferMode = FTPTransferType.ASCII;
				}
				
				// The type is only sent when it differs, which avoids an extra command to the
				// server for every file.
				if (currentTransferMode.Equals(newTransferMode) == false) {
					TransferType = newTransferMode;
				}
			}
			
			try {
				UploadFile(file.FullName, file.Name);
				// Counted after the upload, so a failed upload does not add to the count.
				currentCount++;
			}
			finally {
				// reset transfer type
				if (detectTransferMode && currentTransferMode.Equals(newTransferMode) == false) {
					// The previous transfer type is restored whether or not the upload succeeds.
					TransferType = currentTransferMode;
				}
			}
		}

		/// <summary> Get the remote directory recursively</summary>
		private void  GetDir(String parent, String localDir, String remoteDir, FileFilter filter, bool detectTransferMode) {
			log.Debug("GetDir(" + parent + "," + localDir + "," + remoteDir + ")");
			
			// make the specified dir under the parent dir
			DirectoryInfo dir = new DirectoryInfo(parent != null?parent + Path.DirectorySeparatorChar + localDir:localDir);
			if (parent != null && !IsInsideDir(parent, dir.FullName)) {
				log.Debug("Skipping '" + localDir + "' - resolves outside '" + parent + "'");
				// Returning before the directory is changed keeps the remote and local positions
				// in step for the caller.
				return;
			}
			log.Debug("mkdir=" + dir.FullName);
			dir.Create();
			
			ChangeWorkingDirectory(remoteDir);
			
			// key off the current remote dir, getting all the children
			FTPFile[] children = DirDetailsInternal("");
			
			foreach (FTPFile f in children) {
				PauseIfRequired();
				CheckForCancel();
				
				if (IsValidDir(f.Name)) {
					// The filter is applied to directories as well as files, so a subdirectory the
					// filter rejects is skipped with all its contents.
					if (filter == null || filter(f)) {
						if (f.Dir) {
							// do a recurive get on this child.
							GetDir(dir.FullName, f.Name, f.Name, filter, detectTransferMode);
						}
						else {
							// its a file - do a get
							GetFile(dir.FullName, f.Name, detectTransferMode);
						}
					}
				}
			}
			
			// Pairs with the change into remoteDir above; correct only when remoteDir is one
			// level, which holds for recursive calls; Get returns to its start by absolute path.
			ChangeWorkingDirectoryUp();
		}
		
		/// <summary> Get the remote file assuming we are already in the target dir on the remote
		/// server
		/// </summary>
		private void  GetFile(String parent, String remoteFile, bool detectTransferMode) {
			log.Debug("GetFile(" + parent + "," + remoteFile + ")");
			
			FileInfo newFile = new FileInfo(parent + Path.DirectorySeparatorChar + remoteFile);
			// A remote name containing ".." or a rooted path could resolve outside the target, so
			// such files are skipped instead of written.
			if (!IsInsideDir(parent, newFile.FullName)) {
				log.Debug("Skipping '" + remoteFile + "' - resolves outside '" + parent + "'");
				return;
			}
			
			FTPTransferType currentTransferMode = TransferType;
			
			// modify transfer type
			FTPTransferType newTransferMode = FTPTransferType.BINARY;
			if (detectTransferMode) {
				// Detection is based on the local file name, because the file does not exist
				// locally yet.
				if (FileTypes.IsASCII(newFile)) {
					newTransferMode = FTPTransferType.ASCII;
				} else {
					newTransferMode = FTPTransferType.BINARY;
				}
				 
				if (currentTransferMode.Equals(newTransferMode) == false) {
					TransferType = newTransferMode;
				}
			}

			DownloadFile(newFile.FullName, remoteFile);
			currentCount++;
			
			// reset transfer type
			if (detectTransferMode && currentTransferMode.Equals(newTransferMode) == false) {
				TransferType = currentTransferMode;
			}
		}

		/// <summary> Get the directory details, which returns the files/dirs that exist in the
		/// current working dir
		/// </summary>
		private FTPFile[] DirDetailsInternal(String dir) {
			// A null argument becomes empty, so the listing covers the current remote directory.
			dir = dir == null ? "" : dir;
			FTPFile[] files = ClientDirDetails(dir);
			// Every listing counts as one server operation toward the pause threshold.
			currentCount++;
			return files;
		}
		
		/// <summary> Determines whether a local path lies below the given parent directory</summary>
		private bool IsInsideDir(String parent, String fullPath) {
			String root = new DirectoryInfo(parent).FullName;
			// A trailing separator stops a sibling such as "C:\data2" from counting as inside
			// "C:\data".
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;
			// The path must be strictly longer than the root, so the root itself is not treated as
			// inside. The comparison ignores case, matching Windows paths.
			return fullPath.Length > root.Length && String.Compare(fullPath, 0, root, 0, root.Length, true) == 0;
		}
		
		/// <summary> Determine whether we should ignore the "dir".
		/// 
		/// Currently, we ignore "." and ".." - all these cause infinite recursion
		/// for equally obvious reasons.
		/// </summary>
		private bool IsValidDir(String dir) {
			// Names are trimmed first so entries padded with spaces are still recognised.
			String name = dir.Trim();
			
			if (name.Equals(CURRENT_DIR) || name.Equals(PARENT_DIR)) {
				log.Debug("Invalid dir '" + dir + "'");
				return false;
			}
			
			return true;
		}
		
		/// <summary> Pause if we need to save the connection</summary>
		internal void  PauseIfRequired() {
			// Checked before each item, so a burst can run past countBeforeSleep by however many
			// operations one item costs before the pause happens.
			if (sleepEnabled && currentCount >= countBeforeSleep) {
				log.Debug("Sleeping for " + sleepTime + " seconds during recursive operation");
				// sleepTime is in seconds; the default of 60 gives a 60000 ms pause. The calling
				// thread is blocked while it sleeps.
				System.Threading.Thread.Sleep(sleepTime * 1000);
				log.Debug("Resuming recursive operation");
				// The count restarts only after a pause, so it keeps growing while sleeping is
				// disabled.
				currentCount = 0;
			}
		}
		
		/// <summary> Check for cancel</summary>
		private void  CheckForCancel() {
			lock (cancelMutex) {
				if (cancel) {
					// The flag is cleared as the operation ends, so a later operation on this
					// instance runs.
					cancel = false;
					throw new FTPTransferCancelledException("Synchronize operation cancelled.");
				}
				cancel = false;
			}
		}
	}
}
