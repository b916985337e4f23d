using System;

namespace EnterpriseDT.CF
{
	/// <summary>Names the type whose bitmap a designer's toolbox shows.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ToolboxBitmapAttribute : Attribute
	{
		/// <summary>The type whose bitmap is shown.</summary>
		public readonly Type Type;

		/// <summary>Uses the bitmap of the given type.</summary>
		public ToolboxBitmapAttribute(Type t)
		{
			Type = t;
		}
	}
}
