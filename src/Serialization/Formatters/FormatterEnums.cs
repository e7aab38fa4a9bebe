namespace TalraZo.System.Runtime.Serialization.Formatters
{
	/// <summary>How assembly names are bound when reading.</summary>
	public enum FormatterAssemblyStyle
	{
		Simple = 0,
		Full = 1
	}

	/// <summary>How type information is laid out in the stream.</summary>
	public enum FormatterTypeStyle
	{
		TypesWhenNeeded = 0,
		TypesAlways = 1,
		XsdString = 2
	}

	/// <summary>The level of automatic deserialization.</summary>
	public enum TypeFilterLevel
	{
		Low = 2,
		Full = 3
	}
}
