/*
 * Enumerates a message dictionary's fixed keys first and then the entries of an optional extra
 * dictionary. A single position field drives both phases: -1 means before the start, 0 up to
 * keys.Length-1 index the fixed keys, higher values defer to the inner enumerator, and -2 marks
 * the end.
 */
using System;
using System.Collections;
using TalraZo.System.Runtime.Serialization;

namespace TalraZo.System.Runtime.Remoting.Messaging
{
	/// <summary>
	/// Enumerates the keys of a <see cref="MessageDictionary" /> followed
	/// by the entries of an additional dictionary.
	/// </summary>
	class MessageDictionaryEnumerator : IDictionaryEnumerator
	{

		int position = -1;
		IDictionaryEnumerator enumerator;
		MessageDictionary messageDictionary;
		public MessageDictionaryEnumerator(MessageDictionary messageDictionary, IDictionary hashtable)
		{
			this.messageDictionary = messageDictionary;
			if(hashtable != null)
				enumerator = hashtable.GetEnumerator();
			position = -1;
		}
		#region IEnumerator Methods and Properties

		public bool MoveNext()
		{
			// After the end has been reached, further calls throw until Reset puts the position
			// back to -1.
			if( position == -2 ) throw new InvalidOperationException( AssemblyResources.ln );
			position++;
			if( position < messageDictionary.keys.Length )
			{
				return true;
			}
			// For example, with three fixed keys the fourth and later calls advance the extra
			// dictionary while position keeps growing. With no extra dictionary, the fourth call
			// ends the enumeration.
			if( enumerator != null && enumerator.MoveNext() )
			{
				return true;
			}
			position = -2;
			return false;
		}

		public void Reset() 
		{
			// The inner enumerator is reset too, so both phases start over.
			position = -1;
			if( enumerator != null ) 
				enumerator.Reset();
		}

		public object Current
		{
			get{ return Entry; }
		}


		#endregion

		#region IDictionaryEnumerator Methods and Properties
		public DictionaryEntry   Entry
		{
			get { return new DictionaryEntry(Key, Value); }
		}
		public object            Key
		{
			get
			{
				if( position < 0) throw new InvalidOperationException( AssemblyResources.ln );
				if( position < messageDictionary.keys.Length )
				{
					return messageDictionary.keys[ position ];
				}
				// Beyond the fixed keys, the key comes from the inner enumerator, which MoveNext
				// has already advanced.
				return enumerator.Key;
			}
		}
		public object            Value
		{
			get
			{
				if( position < 0) throw new InvalidOperationException( AssemblyResources.ln );
				if( position < messageDictionary.keys.Length )
				{
					return messageDictionary.GetValue( position );
				}
				return enumerator.Value;
			}
		}
		#endregion
	}
}
