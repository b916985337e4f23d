using System;

namespace EnterpriseDT.Util
{
	/// <summary>The public operations of a connection.</summary>
	public enum MethodIdentifier
	{
		Connect, TransferFileFXP, UploadFile, UploadDirectory, UploadMultiple, DownloadFile,
		DownloadDirectory, DownloadMultiple, DeleteMultipleFiles, DeleteDirectoryTree, GetFileInfos
	}

	/// <summary>Marks a method as the given operation, with its argument types.</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class MethodIdentifierAttribute : Attribute
	{
		/// <summary>The operation.</summary>
		public readonly MethodIdentifier Identifier;

		/// <summary>The argument types of the overload.</summary>
		public readonly Type[] ArgumentTypes;

		/// <summary>Marks the method.</summary>
		public MethodIdentifierAttribute(MethodIdentifier identifier, params Type[] argumentTypes)
		{
			Identifier = identifier;
			ArgumentTypes = argumentTypes;
		}
	}
}
