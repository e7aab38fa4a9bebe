using System;
using System.Reflection;

namespace TalraZo.System.Runtime.Serialization
{
	/// <summary>The state of a record's object.</summary>
	internal enum FixupStatus
	{
		Unregistered,
		Registered,
		ReferenceSolved
	}

	/// <summary>
	/// A member, array element or SerializationInfo value of one record
	/// (<see cref="Target" />) that waits for the object of another (<see cref="Reference" />).
	/// </summary>
	internal sealed class FixupEntry
	{
		/// <summary>The record to fix; holds this entry in its forward list.</summary>
		internal DeserializationRecord Target;
		/// <summary>The record needed; holds this entry in its backward list.</summary>
		internal DeserializationRecord Reference;
		/// <summary>Next entry of the forward list.</summary>
		internal FixupEntry NextForward;
		/// <summary>Next entry of the backward list.</summary>
		internal FixupEntry NextBackward;
		private MemberInfo member;
		private int[] arrayIndex;
		private string name;

		internal FixupEntry( DeserializationRecord target, DeserializationRecord reference, MemberInfo member, int[] arrayIndex, string name )
		{
			Target = target;
			Reference = reference;
			this.member = member;
			this.arrayIndex = arrayIndex;
			this.name = name;
		}

		/// <summary>Carries the fixup out when both objects are there; says whether it did.</summary>
		internal bool TryFixup( ObjectManager manager, bool strictBinding )
		{
			if( !Target.IsRegistered || !Reference.IsRegistered || Reference.NeedsReferenceResolution )
				return false;
			if( member != null )
				Target.FixupMember( manager, member, Reference.Instance );
			else if( arrayIndex != null )
				Target.SetArrayElement( Reference.Instance, arrayIndex );
			else if( Reference.Instance != null )
				Target.AddValue( name, Reference.Instance );
			return true;
		}
	}

	/// <summary>A deserialization callback to run once the graph is complete.</summary>
	public sealed class DeserializationCallbackContext
	{
		private object obj;
		private SerializationInfo info;
		private StreamingContext context;
		private IDeserializationCallback callback;

		public DeserializationCallbackContext( object obj, SerializationInfo info, StreamingContext context, IDeserializationCallback callback )
		{
			this.obj = obj;
			this.info = info;
			this.context = context;
			this.callback = callback;
		}

		public object Object
		{
			get { return obj; }
		}

		public SerializationInfo SerializationInfo
		{
			get { return info; }
		}

		internal void Invoke()
		{
			callback.OnDeserialization( ReferenceEquals( callback, obj ) ? null : this );
		}
	}
}
