using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A file or directory, remote or local, as a listing gives it.
	/// </summary>
	public class FTPFile
	{
		/// <summary>A Unix-style LIST line: type, size, month, day, time or year, name.</summary>
		private static readonly Regex unixLine = new Regex(
			@"^([-dlcbps])\S{9}\S*\s+\d+\s+(?:\S+\s+)?\S+\s+(\d+)\s+([A-Za-z]{3})\s+(\d{1,2})\s+(\d{1,2}:\d{2}|\d{4})\s(.*)$");

		private string name;

		private long size;

		private bool isDir;

		private DateTime lastModified;

		private string path;

		private FTPFile[] children = new FTPFile[0];

		/// <summary>Creates an entry.</summary>
		public FTPFile(string name, long size, bool isDir, DateTime lastModified)
			: this(name, size, isDir, lastModified, null)
		{
		}

		/// <summary>Creates an entry with its full path.</summary>
		public FTPFile(string name, long size, bool isDir, DateTime lastModified, string path)
		{
			this.name = name;
			this.size = size;
			this.isDir = isDir;
			this.lastModified = lastModified;
			this.path = path;
		}

		/// <summary>
		/// Parses a Unix-style LIST line; null for a line that is no entry, such as "total 8".
		/// A time without a year is in the last twelve months.
		/// </summary>
		internal static FTPFile Parse(string line)
		{
			Match m = unixLine.Match(line);
			if (!m.Success) return null;
			string name = m.Groups[6].Value;
			if (m.Groups[1].Value == "l" && name.Contains(" -> "))
				name = name.Substring(0, name.IndexOf(" -> "));
			// A listing of a path with a wildcard names each entry with that path, as ls does.
			name = name.Substring(name.LastIndexOf('/') + 1);
			string stamp = m.Groups[3].Value + " " + m.Groups[4].Value + " ";
			DateTime modified;
			if (m.Groups[5].Value.Contains(":"))
			{
				modified = DateTime.ParseExact(stamp + DateTime.Now.Year + " " + m.Groups[5].Value,
					"MMM d yyyy H:mm", CultureInfo.InvariantCulture);
				if (modified > DateTime.Now.AddDays(2)) modified = modified.AddYears(-1);
			}
			else
			{
				modified = DateTime.ParseExact(stamp + m.Groups[5].Value, "MMM d yyyy", CultureInfo.InvariantCulture);
			}
			return new FTPFile(name, long.Parse(m.Groups[2].Value), m.Groups[1].Value == "d", modified);
		}

		/// <summary>The name.</summary>
		public string Name
		{
			get { return name; }
		}

		/// <summary>Size in bytes; for a listed tree, a directory's is the sum below it.</summary>
		public long Size
		{
			get { return size; }
			set { size = value; }
		}

		/// <summary>True for a directory.</summary>
		public bool Dir
		{
			get { return isDir; }
		}

		/// <summary>Time of the last change.</summary>
		public DateTime LastModified
		{
			get { return lastModified; }
		}

		/// <summary>The entries below a directory, when listed.</summary>
		public FTPFile[] Children
		{
			get { return children; }
			set { children = value; }
		}

		/// <summary>The full path, when known.</summary>
		public string Path
		{
			get { return path; }
		}

		public override string ToString()
		{
			return (isDir ? "d " : "- ") + name + " " + size + " " + lastModified.ToString("yyyy-MM-dd HH:mm");
		}
	}
}
