using System;

namespace TalraZo.System.Runtime.Serialization
{
	/// <summary>
	/// Key that binds a <see cref="Type" /> to the state of a
	/// <see cref="StreamingContext" />.
	/// </summary>
	internal sealed class TypeContextKey
	{
		private Type type;
		private StreamingContext context;

		internal TypeContextKey( Type type, StreamingContext context )
		{
			this.type = type;
			this.context = context;
		}

		public override bool Equals( object obj )
		{
			TypeContextKey _other = obj as TypeContextKey;
			return _other != null && _other.type == type && _other.context.State == context.State;
		}

		public override int GetHashCode()
		{
			return type.GetHashCode();
		}
	}
}
