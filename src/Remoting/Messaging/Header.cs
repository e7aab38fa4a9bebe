/*
 * Holds one named value plus a must-understand flag and an optional namespace. The two-argument
 * constructor sets the flag to true, and the three-argument constructor leaves the namespace null.
 */
namespace TalraZo.System.Runtime.Remoting.Messaging
{
	using global::System;

	[Serializable]
	public class Header
	{
		private Header()
		{
		}

		public Header(string name, object value) : this(name, value, true)
		{
		}

		public Header(string name, object value, bool mustUnderstand)
		{
			this.Name = name;
			this.Value = value;
			this.MustUnderstand = mustUnderstand;
		}

		public Header(string name, object value, bool mustUnderstand, string headerNamespace)
		{
			this.Name = name;
			this.Value = value;
			this.MustUnderstand = mustUnderstand;
			this.HeaderNamespace = headerNamespace;
		}

		public string HeaderNamespace;
		public bool MustUnderstand;
		public string Name;
		public object Value;
	}

}
