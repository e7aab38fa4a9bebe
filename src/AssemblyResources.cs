/*
 * Holds the library's message texts as static readonly strings. The texts with {0} or {1} slots
 * are format strings that callers fill through String.Format, as ObjectReader does for
 * UnknownRecord and TypeNotFound with the invariant culture.
 */
namespace TalraZo
{
	/// <summary>
	/// The library's message strings. The two-letter names stand for hidden
	/// strings and give back their own names.
	/// </summary>
	internal static class AssemblyResources
	{
		internal static readonly string lr = "lr";
		internal static readonly string ls = "ls";
		internal static readonly string lu = "lu";
		internal static readonly string lv = "lv";
		internal static readonly string lw = "lw";
		internal static readonly string mb = "mb";
		internal static readonly string md = "md";
		internal static readonly string me = "me";
		internal static readonly string mf = "mf";
		internal static readonly string mh = "mh";
		internal static readonly string mi = "mi";
		internal static readonly string ml = "ml";
		internal static readonly string mm = "mm";
		internal static readonly string mn = "mn";
		internal static readonly string mo = "mo";
		internal static readonly string ln = "ln";

		/// <summary>
		/// The named texts below are full sentences rather than keys, so callers use them directly
		/// as exception or error messages.
		/// </summary>
		internal static readonly string FormatterNotInitialized = "The serialization stream is empty.";
		internal static readonly string InvalidOperation_EnumOpCantHappen = "Enumeration has either not started or has already finished.";
		internal static readonly string NotLicensed = "No valid licence was found for this library: the formatter is refused.";
		/// <summary>
		/// Filled with the offending code, either a record byte or a primitive type code, because
		/// ObjectReader uses this one text for both.
		/// </summary>
		internal static readonly string UnknownRecord = "Unknown record type {0} in the serialization stream.";
		internal static readonly string TypeNotFound = "Unable to find type {0}.";
		internal static readonly string DuplicateValue = "A value named {0} has already been added.";
		internal static readonly string ValueNotFound = "No value named {0} was found.";
		/// <summary>
		/// Takes two arguments: the type, then a second value that describes it.
		/// </summary>
		internal static readonly string TypeSecurity = "Type {0} may not be deserialized at the Low filter level: it is a {1}.";
		internal static readonly string UnresolvedFixups = "The object graph has references that were never resolved.";
	}
}
