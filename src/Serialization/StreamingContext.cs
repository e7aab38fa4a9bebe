using System;
using System.Runtime.Serialization;

namespace TalraZo.System.Runtime.Serialization
{
	#region StreamingContext struct

	/// <summary>
	/// This is 100% copy of the <see cref="StreamingContext" />. The
	/// difference to the .NET one is, that you can restore an 
	/// <paramref name="additional" /> context within a CloneObject
	/// call when the context is usedr for cloning. The <paramref name="additional" />
	/// defaults to null following the .NET specification about the 
	/// meaning of 'just copy the whole object inclusive references'.
	/// </summary>
	public struct StreamingContext
	{
		internal StreamingContextStates state;
		internal object additionalContext;

		/// <summary>
		/// Initializes a new instance of the <see cref="StreamingContext" />
		/// class with default parameters. The StreamingContext.Context
		/// property will be empty (null) after such a default initialization.
		/// </summary>
		public StreamingContext(StreamingContextStates state)
			: this(state, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StreamingContext" />
		/// with a custom StreamingContext.Context described by the
		/// <paramref name="additional" /> argument.
		/// </summary>
		public StreamingContext( StreamingContextStates state, Object additional )
		{
			this.state = state;
			this.additionalContext = additional;
		}

		/// <summary>
		/// Gets the user defined context provided when creating this context.
		/// This value is always null when created with the default constructor
		/// and a non null value for streams where this information cannot be
		/// determined (e.g. handles).
		/// </summary>
		public Object Context => additionalContext;

		/// <summary>
		/// Returns true if the specified object's State and Additional context
		/// matches this instance. Even if there is a managed object reference
		/// returned from Context, this is only a reference and not a managed
		/// reference.
		/// </summary>
		public override bool Equals( Object obj )
		{
			return ( ( obj is StreamingContext ) && ( ( (StreamingContext)obj ).additionalContext == this.additionalContext ) && ( ( (StreamingContext)obj ).state == this.state ) );
			
		}

		/// <summary>
		/// Gets the hash code for this instance of StreamingContext. The return
		/// value is <see cref="State" />.
		/// </summary>
		public override int GetHashCode() { return (int)state; }

		/// <summary>
		/// When not overridden, returns the type of serialization event.
		/// </summary>
		public StreamingContextStates State => state;
	}
	#endregion

}
