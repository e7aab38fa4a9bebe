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
	/// (<see cref="et" />) that waits for the object of another (<see cref="eu" />).
	/// </summary>
	internal sealed class FixupEntry
	{
		/// <summary>The record to fix; holds this entry in its forward list.</summary>
		internal DeserializationRecord et;
		/// <summary>The record needed; holds this entry in its backward list.</summary>
		internal DeserializationRecord eu;
		/// <summary>Next entry of the forward list.</summary>
		internal FixupEntry ev;
		/// <summary>Next entry of the backward list.</summary>
		internal FixupEntry ew;
		private MemberInfo member;
		private int[] arrayIndex;
		private string name;

		internal FixupEntry( DeserializationRecord target, DeserializationRecord needed, MemberInfo member, int[] arrayIndex, string name )
		{
			et = target;
			eu = needed;
			this.member = member;
			this.arrayIndex = arrayIndex;
			this.name = name;
		}

		/// <summary>Carries the fixup out when both objects are there; says whether it did.</summary>
		internal bool ex( ObjectManager manager, bool strictBinding )
		{
			if( !et.IsRegistered || !eu.IsRegistered || eu.NeedsReferenceResolution )
				return false;
			if( member != null )
				et.FixupMember( manager, member, eu.Instance );
			else if( arrayIndex != null )
				et.SetArrayElement( eu.Instance, arrayIndex );
			else if( eu.Instance != null )
				et.AddValue( name, eu.Instance );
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
