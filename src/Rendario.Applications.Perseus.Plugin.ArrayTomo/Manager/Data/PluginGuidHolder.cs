using System;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
	/// <summary>
	/// A little hack workaround for the fact that we can't create static XAML elements (like datatemplates)
	/// in XAML that can use the string constants of the Guid as it's defined in a C# file.
	/// </summary>
	public static class PluginGuidHolder
	{
		/// <summary>
		/// A Guid cannot be a const, so it is a static readonly field that XAML can reference.
		/// </summary>
		public static readonly Guid Guid = new Guid("{8ff4687e-5925-4e7e-bc95-011bfd577260}");
	}
}
