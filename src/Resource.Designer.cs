#pragma warning disable 1591

namespace RalmeLia.Mobile {
	
	
	/// <summary>
	///  Flag type used for producing strongly-typed resources.
	/// </summary>
	[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage()]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("_Microsoft.Android.Resource.Designer", " v11.0.14.0 (4c6c55f2e36168ad112afb1ee94b024ef8e4e621)")]
	public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
	}
}
#pragma warning restore 1591
