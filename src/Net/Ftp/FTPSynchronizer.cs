using System;
using System.IO;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Brings a local and a server directory into step through a connection.
	/// </summary>
	internal class FTPSynchronizer
	{
		private ExFTPConnection connection;

		internal FTPSynchronizer(ExFTPConnection connection)
		{
			this.connection = connection;
		}

		/// <summary>
		/// Lists both sides, then transfers and deletes by the rules; raises the events.
		/// </summary>
		internal FTPSyncResults Synchronize(FTPSyncRules rules, string localDir, string serverDir)
		{
			// A handler that returns false ends the run with empty results; Synchronized is still
			// raised.
			if (!connection.OnSynchronizing(localDir, serverDir))
			{
				connection.OnSynchronized(localDir, serverDir, true, null, null);
				return new FTPSyncResults();
			}
			try
			{
				AbstractRecursiveOperations ops = connection.RecursiveOperations;
				// The default, LocalDirectory itself, is not resolved against itself; the path is made
				// absolute so that UploadFile and DownloadFile do not resolve it again.
				string local = Path.GetFullPath(localDir == connection.LocalDirectory ? localDir
					: FTPConnection.RelativePathToAbsolute(connection.LocalDirectory, localDir));
				FTPFile[] localFiles = ops.LocalDirDetails(local, rules.IncludeSubdirectories);
				// A recursive listing is made only when subdirectories are included; otherwise one
				// directory is listed.
				FTPFile[] serverFiles = rules.IncludeSubdirectories ? ops.DirDetails(serverDir) : connection.GetFileInfos(serverDir);
				FTPSyncResults results = new FTPSyncResults();
				Sync(rules, localFiles, serverFiles, local, serverDir, "", results);
				connection.OnSynchronized(localDir, serverDir, false, null, results);
				return results;
			}
			catch (Exception ex)
			{
				// Synchronized is raised with the exception, which is then rethrown.
				connection.OnSynchronized(localDir, serverDir, false, ex, null);
				throw;
			}
		}

		/// <summary>
		/// True when the destination lacks the file, its size differs, or the source is newer,
		/// times compared to the minute as LIST gives them, in GMT.
		/// </summary>
		internal static bool NeedsTransfer(FTPFile source, FTPFile destination)
		{
			// Equal size with an older or same-minute source means no transfer. A destination that
			// is newer is never copied back.
			return destination == null || source.Size != destination.Size
				|| ToMinute(source.LastModified) > ToMinute(destination.LastModified);
		}

		private static DateTime ToMinute(DateTime t)
		{
			// Local times become UTC; Utc and Unspecified times are used as they are. 10:05:59 and
			// 10:05:01 compare equal.
			if (t.Kind == DateTimeKind.Local) t = t.ToUniversalTime();
			return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);
		}

		private void Sync(FTPSyncRules rules, FTPFile[] localFiles, FTPFile[] serverFiles, string localDir,
			string serverDir, string relativeDir, FTPSyncResults results)
		{
			bool upload = rules.Direction == FTPSyncDirection.LocalToServer;
			FTPFile[] source = upload ? localFiles : serverFiles;
			FTPFile[] destination = upload ? serverFiles : localFiles;
			foreach (FTPFile s in source)
			{
				// "." and ".." are skipped in both passes.
				if (s.Name == "." || s.Name == "..") continue;
				FTPFile d = Find(destination, s.Name);
				string localPath = Path.Combine(localDir, s.Name);
				// The trailing "/" is trimmed so that "/a/" and "x" give "/a/x".
				string serverPath = serverDir.TrimEnd('/') + "/" + s.Name;
				if (!s.Dir)
				{
					// The local and server entries are passed by side, not by source and
					// destination.
					Act(rules.Direction, relativeDir + s.Name, upload ? s : d, upload ? d : s,
						NeedsTransfer(s, d) ? FTPSyncAction.Transfer : FTPSyncAction.None, localPath, serverPath, results);
				}
				else if (rules.IncludeSubdirectories)
				{
					// A missing destination directory is created first, so its children have
					// somewhere to go. With no children listed, every child counts as absent and
					// is transferred.
					if (d == null && upload) connection.CreateDirectory(serverPath);
					if (d == null && !upload) Directory.CreateDirectory(localPath);
					FTPFile[] children = d != null ? d.Children : new FTPFile[0];
					Sync(rules, upload ? s.Children : children, upload ? children : s.Children, localPath, serverPath,
						relativeDir + s.Name + "/", results);
				}
			}
			// Deletions run only after every transfer at this level.
			if (!rules.DeleteIfSourceAbsent) return;
			foreach (FTPFile d in destination)
			{
				// Directories are left alone unless subdirectories are included.
				if (d.Name == "." || d.Name == ".." || Find(source, d.Name) != null || (d.Dir && !rules.IncludeSubdirectories))
					continue;
				Act(rules.Direction, relativeDir + d.Name, upload ? null : d, upload ? d : null, FTPSyncAction.Delete,
					Path.Combine(localDir, d.Name), serverDir.TrimEnd('/') + "/" + d.Name, results);
			}
		}

		/// <summary>Raises SynchronizingFile, then carries out the action the handler leaves.</summary>
		private void Act(FTPSyncDirection direction, string path, FTPFile localFile, FTPFile serverFile,
			FTPSyncAction action, string localPath, string serverPath, FTPSyncResults results)
		{
			FTPSyncFileEventArgs e = new FTPSyncFileEventArgs(path, localFile, serverFile, direction, action);
			// The handler may change e.Action before it is carried out.
			connection.OnSynchronizingFile(e);
			bool upload = direction == FTPSyncDirection.LocalToServer;
			FTPFile target = upload ? serverFile : localFile;
			if (e.Action == FTPSyncAction.Transfer)
			{
				if (upload) connection.UploadFile(localPath, serverPath, false);
				else connection.DownloadFile(localPath, serverPath);
				results.FilesTransferred.Add(path);
			}
			else if (e.Action == FTPSyncAction.Delete && target != null)
			{
				// Server directories are removed recursively, and local ones with recursive
				// Directory.Delete.
				if (upload && target.Dir) connection.RecursiveOperations.Delete(serverPath);
				else if (upload) connection.DeleteFile(serverPath);
				else if (target.Dir) Directory.Delete(localPath, true);
				else File.Delete(localPath);
				results.FilesDeleted.Add(path);
			}
		}

		private static FTPFile Find(FTPFile[] files, string name)
		{
			// Names are compared exactly, including case.
			return Array.Find(files, delegate(FTPFile f) { return f.Name == name; });
		}
	}
}
