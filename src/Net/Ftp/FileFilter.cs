using System.Text.RegularExpressions;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>Decides whether an operation takes a file.</summary>
	public delegate bool FileFilter(FTPFile file);

	/// <summary>
	/// Accepts names matching a wildcard: '*' any run of characters, '?' any one.
	/// </summary>
	public class WildcardFilter
	{
		private Regex regex;

		/// <summary>Creates the filter.</summary>
		public WildcardFilter(string wildcard)
		{
			regex = new Regex("^" + Regex.Escape(wildcard).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
				RegexOptions.Singleline);
		}

		/// <summary>True if the file's name matches.</summary>
		public bool Accept(FTPFile file)
		{
			return regex.IsMatch(file.Name);
		}
	}
}
