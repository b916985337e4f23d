using System;

namespace EnterpriseDT.Util
{
	/// <summary>The order in which a designer shows a property.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class PropertyOrderAttribute : Attribute
	{
		/// <summary>The position, lowest first.</summary>
		public readonly int Order;

		/// <summary>Places the property at the given position.</summary>
		public PropertyOrderAttribute(int order)
		{
			Order = order;
		}
	}
}
