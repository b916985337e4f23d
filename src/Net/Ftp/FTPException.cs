using System;

namespace EnterpriseDT.Net.Ftp
{
	/// <summary>
	/// An FTP failure, with the server's reply code when there is one.
	/// </summary>
	public class FTPException : Exception
	{
		private string replyCode;

		/// <summary>A failure without a reply.</summary>
		public FTPException(string message) : base(message)
		{
		}

		/// <summary>A failure answered by the given reply code.</summary>
		public FTPException(string message, string replyCode) : base(message)
		{
			this.replyCode = replyCode;
		}

		/// <summary>A failure answered by the given reply.</summary>
		public FTPException(FTPReply reply) : this(reply.ReplyCode + " " + reply.ReplyText, reply.ReplyCode)
		{
		}

		/// <summary>The reply code, or null.</summary>
		public string ReplyCode
		{
			get { return replyCode; }
		}
	}

	/// <summary>A reply that could not be understood.</summary>
	public class MalformedReplyException : FTPException
	{
		/// <summary>Creates the exception.</summary>
		public MalformedReplyException(string message) : base(message)
		{
		}
	}

	/// <summary>A transferred file that differs from its source.</summary>
	public class FTPIntegrityCheckException : FTPException
	{
		/// <summary>Creates the exception.</summary>
		public FTPIntegrityCheckException(string message) : base(message)
		{
		}
	}

	/// <summary>A transfer stopped by CancelTransfer.</summary>
	public class FTPTransferCancelledException : FTPException
	{
		/// <summary>Creates the exception.</summary>
		public FTPTransferCancelledException(string message) : base(message)
		{
		}
	}
}
