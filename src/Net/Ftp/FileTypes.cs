using System;
using System.IO;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// Tells text files from others by their extension.
	/// </summary>
	public class FileTypes
	{
		private static readonly string[] asciiExtensions = {
			"txt", "text", "htm", "html", "xml", "xsl", "css", "js", "csv", "ini", "log", "c", "h",
			"cpp", "cs", "java", "py", "pl", "sh", "bat", "sql", "json", "md", "properties" };

		/// <summary>True for a text file, which is sent in ASCII.</summary>
		public static bool IsASCII(FileInfo file)
		{
			string ext = file.Extension.TrimStart('.').ToLowerInvariant();
			return Array.IndexOf(asciiExtensions, ext) >= 0;
		}
	}
}
