using System;
using System.Collections.Generic;
using System.Reflection;

namespace TalraZo.System.Runtime.Serialization
{
	/// <summary>
	/// Keeps the records of the objects read from a stream, the fixups
	/// between them and the callbacks to run once the graph is complete.
	/// </summary>
	internal sealed class ObjectManager
	{
		private Dictionary<long, DeserializationRecord> records = new Dictionary<long, DeserializationRecord>();
		private List<DeserializationRecord> registered = new List<DeserializationRecord>();
		private ISurrogateSelector selector;
		private StreamingContext context;

		/// <summary>Callbacks to run once the whole graph is complete.</summary>
		internal List<DeserializationCallbackContext> DeserializationCallbacks = new List<DeserializationCallbackContext>();

		internal ObjectManager( ISurrogateSelector selector, StreamingContext context )
		{
			this.selector = selector;
			this.context = context;
		}

		/// <summary>Finds the record of an id, or creates it.</summary>
		internal DeserializationRecord GetRecord( long id )
		{
			DeserializationRecord record;
			if( !records.TryGetValue( id, out record ) )
			{
				record = new DeserializationRecord( id );
				records.Add( id, record );
			}
			return record;
		}

		internal void RegisterObject( object obj, long id, SerializationInfo info, long containerId, MemberInfo member, int[] arrayIndex )
		{
			DeserializationRecord record = GetRecord( id );
			record.Populate( info, containerId, member, arrayIndex, obj, obj is IObjectReference ? FixupStatus.Registered : FixupStatus.ReferenceSolved );
			registered.Add( record );
			IDeserializationCallback callback = obj as IDeserializationCallback;
			if( callback != null )
				DeserializationCallbacks.Add( new DeserializationCallbackContext( obj, null, context, callback ) );
		}

		/// <summary>Gives the object of an id when it can be used now, else null.</summary>
		internal bool TryGetObject( long id, out object obj )
		{
			DeserializationRecord record;
			obj = null;
			if( !records.TryGetValue( id, out record ) || !record.IsRegistered || record.NeedsReferenceResolution )
				return false;
			obj = record.Instance;
			return true;
		}

		internal object GetObject( long id )
		{
			DeserializationRecord record;
			return records.TryGetValue( id, out record ) ? record.Instance : null;
		}

		internal void RecordFixup( long containerId, MemberInfo member, long referenceId )
		{
			AddFixup( new FixupEntry( GetRecord( containerId ), GetRecord( referenceId ), member, null, null ) );
		}

		internal void RecordArrayElementFixup( long arrayId, int[] index, long referenceId )
		{
			AddFixup( new FixupEntry( GetRecord( arrayId ), GetRecord( referenceId ), null, index, null ) );
		}

		internal void RecordDelayedFixup( long objectId, string name, long referenceId )
		{
			AddFixup( new FixupEntry( GetRecord( objectId ), GetRecord( referenceId ), null, null, name ) );
		}

		private static void AddFixup( FixupEntry fixup )
		{
			fixup.Target.AddFixup( fixup, true );
			fixup.Reference.AddFixup( fixup, false );
		}

		/// <summary>Carries out the fixups and completes every object, as far as their references allow.</summary>
		internal void DoFixups()
		{
			List<DeserializationRecord> pending = new List<DeserializationRecord>( registered );
			bool progress = true;
			while( pending.Count > 0 && progress )
			{
				progress = false;
				for( int i = 0; i < pending.Count; i++ )
				{
					DeserializationRecord record = pending[ i ];
					if( record.HasForwardFixups && !record.ProcessFixups( true, this, false ) )
						continue;
					if( !record.CompleteFixup( this, selector, context ) )
						continue;
					record.ProcessFixups( false, this, false );
					pending.RemoveAt( i-- );
					progress = true;
				}
			}
			if( pending.Count > 0 )
				throw new SerializationException( AssemblyResources.UnresolvedFixups );
			foreach( DeserializationRecord record in records.Values )
				if( !record.IsRegistered )
					throw new SerializationException( AssemblyResources.UnresolvedFixups );
		}

		/// <summary>Runs the deserialization callbacks of the completed graph.</summary>
		internal void RaiseDeserializationEvent()
		{
			foreach( DeserializationCallbackContext callback in DeserializationCallbacks )
				callback.Invoke();
		}
	}
}
