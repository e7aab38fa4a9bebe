/*
 * Shows a message's properties as an IDictionary with two parts. One part is a fixed array of key
 * names whose values a subclass works out on each read. The other is a Hashtable, created on first
 * write, for every other key. Lookups try the fixed keys first, so a value stored under a fixed
 * key stays hidden behind GetValue. Clear and Remove touch only the Hashtable. MethodDictionary
 * answers the fixed keys from an IMethodMessage.
 */
using System;
using System.Collections;

namespace TalraZo.System.Runtime.Remoting.Messaging
{
	/// <summary>
	/// The properties of a message: its fixed keys, read from the message,
	/// then any other property the dictionary holds.
	/// </summary>
	internal abstract class MessageDictionary : IDictionary
	{
		/// <summary>
		/// Order matters: GetValue receives the position that Array.IndexOf finds in this array.
		/// </summary>
		internal string[] keys;
		private Hashtable others;

		protected MessageDictionary( string[] keys )
		{
			this.keys = keys;
		}

		/// <summary>The value of the fixed key at this position.</summary>
		internal abstract object GetValue( int index );

		public object this[ object key ]
		{
			get
			{
				// Array.IndexOf compares with Equals, so a string key matches a fixed key by
				// value.
				int index = Array.IndexOf( keys, key );
				if( index >= 0 )
					return GetValue( index );
				// Gives null both when nothing else was ever stored and when the key is absent.
				return others == null ? null : others[ key ];
			}
			set
			{
				if( others == null )
					others = new Hashtable();
				others[ key ] = value;
			}
		}

		public ICollection Keys
		{
			get
			{
				ArrayList list = new ArrayList( keys );
				if( others != null )
					list.AddRange( others.Keys );
				return list;
			}
		}

		public ICollection Values
		{
			get
			{
				ArrayList list = new ArrayList();
				// Goes through this dictionary's own enumerator, so values come in the order
				// MessageDictionaryEnumerator yields them.
				foreach( DictionaryEntry entry in this )
					list.Add( entry.Value );
				return list;
			}
		}

		public bool Contains( object key )
		{
			return Array.IndexOf( keys, key ) >= 0 || (others != null && others.Contains( key ));
		}

		public void Add( object key, object value )
		{
			this[ key ] = value;
		}

		public void Clear()
		{
			others = null;
		}

		public void Remove( object key )
		{
			if( others != null )
				others.Remove( key );
		}

		public bool IsReadOnly { get { return false; } }

		public bool IsFixedSize { get { return false; } }

		/// <summary>
		/// Fixed keys count even when their value is null. For example, 3 fixed keys plus 2 stored
		/// extras report 5.
		/// </summary>
		public int Count { get { return keys.Length + (others == null ? 0 : others.Count); } }

		public object SyncRoot { get { return this; } }

		public bool IsSynchronized { get { return false; } }

		public void CopyTo( Array array, int index )
		{
			// Each entry goes in as a DictionaryEntry, and index moves by one per entry, so the
			// array needs Count free slots from index on.
			foreach( DictionaryEntry entry in this )
				array.SetValue( entry, index++ );
		}

		public IDictionaryEnumerator GetEnumerator()
		{
			return new MessageDictionaryEnumerator( this, others );
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>The properties of a method message, by <see cref="MethodKeys" />.</summary>
	internal class MethodDictionary : MessageDictionary
	{
		private IMethodMessage message;

		public MethodDictionary( IMethodMessage message ) : base( MessagingKeys.MethodCallKeys )
		{
			this.message = message;
		}

		internal string[] MethodKeys
		{
			get { return keys; }
			// Replacing the list changes both the keys that GetValue answers and Count.
			set { keys = value; }
		}

		internal override object GetValue( int index )
		{
			// Null for a plain call, so __OutArgs and __Return then give null.
			IMethodReturnMessage result = message as IMethodReturnMessage;
			switch( keys[ index ] )
			{
				case "__Uri": return message.Uri;
				case "__MethodName": return message.MethodName;
				case "__MethodSignature": return message.MethodSignature;
				case "__TypeName": return message.TypeName;
				case "__Args": return message.Args;
				case "__OutArgs": return result == null ? null : result.OutArgs;
				case "__Return": return result == null ? null : result.ReturnValue;
				// A fixed key without a case here reads as null rather than throwing.
				default: return null;
			}
		}
	}
}
