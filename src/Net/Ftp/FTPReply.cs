namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// A server reply: its code, the text of its last line, and all its lines.
	/// </summary>
	public class FTPReply
	{
		private string replyCode;

		private string replyText;

		private string[] replyData;

		/// <summary>Parses the lines of a reply; the last line holds the code.</summary>
		internal FTPReply(string[] lines)
		{
			string last = lines[lines.Length - 1];
			if (last.Length < 3)
				throw new MalformedReplyException("Short reply received: " + last);
			replyCode = last.Substring(0, 3);
			replyText = last.Length > 4 ? last.Substring(4) : "";
			replyData = lines;
		}

		/// <summary>The three-digit reply code.</summary>
		public string ReplyCode
		{
			get { return replyCode; }
		}

		/// <summary>The text of the last line, after the code.</summary>
		public string ReplyText
		{
			get { return replyText; }
		}

		/// <summary>All lines of the reply.</summary>
		public string[] ReplyData
		{
			get { return replyData; }
		}
	}
}
