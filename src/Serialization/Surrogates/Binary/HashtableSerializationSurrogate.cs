using System;
using System.Runtime.Serialization;
using System.Collections;
using System.Reflection;

namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
	/// <summary>
	/// This serialization surrogate implements both,
	/// the <see cref="IDeserializationCallback" /> and the 
	/// <see cref="ISerializationSurrogate" /> interface.
	/// The latter demands, that the two Methods 
	/// <see cref="ISerializationSurrogate.GetObjectData" /> and
	/// <see cref="ISerializationSurrogate.SetObjectData" /> is implmented.
	/// To get more informations about this surrogate
	/// call the <see cref="GetObjectData" /> or <see cref="SetObjectData" />
	/// method.
	/// </summary>
	public class HashtableSerializationSurrogate : 
		IDeserializationCallback, 
		ISerializationSurrogate 
	{
		#region ISerializationSurrogate

		/// <summary>
		/// It takes the <paramref name="obj" /> graph and
		/// stores everything in the <paramref name="info" /> object.
		/// </summary>
		/// <remarks>
		/// The current implementation put the following informations into
		/// the <paramref name="info" />:
		/// <pre>
		/// <b>Version</b>		int
		/// The version of the Hashtable.
		/// 
		/// <b>Keys</b>			<see cref="object" />[]
		/// All keys from the Hashtable.
		/// 
		/// <b>Values</b>		<see cref="object" />[]
		/// All values from the Hashtable.
		/// 
		/// <b>HashSize</b>		int
		/// Additional field to recreate the correct
		/// internal type.
		/// </pre>
		/// </remarks>
		/// <param name="obj">Graph</param>
		/// <param name="info">Objects container.</param>
		/// <param name="context"><see cref="StreamingContext" /> of the serialization process.</param>
		void ISerializationSurrogate.GetObjectData( object obj, SerializationInfo info, StreamingContext context )
		{
			Hashtable hashtable = (Hashtable)obj;
			object[] _keys = new object[ hashtable.Count ];
			object[] _values = new object[ hashtable.Count ];
			hashtable.Keys.CopyTo( _keys, 0 );
			hashtable.Values.CopyTo( _values, 0 );

			info.AddValue( "Version", 0, typeof( int ) );
			info.AddValue( "Keys", _keys, typeof( object[] ) );
			info.AddValue( "Values", _values, typeof( object[] ) );
			info.AddValue( "HashSize", ( HashtableFieldInfo_buckets.GetValue( obj ) as Array ).Length );
		}

		/// <summary>
		/// Actually does not do anything, I just have to implement the interface.
		/// </summary>
		/// <param name="obj">Graph</param>
		/// <param name="info">Objects container.</param>
		/// <param name="context"><see cref="StreamingContext" />Of the serialization process.</param>
		/// <param name="selector"><see cref="ISurrogateSelector" /> of the serialization process.</param>
		/// <returns>The given <paramref name="obj" />.</returns>
		object ISerializationSurrogate.SetObjectData( object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector )
		{
			return obj;
		}
		#endregion

		#region IDeserializationCallback interface methods

		/// <summary>
		/// The method is called as callback, when the object
		/// graph is deserialized. It's necessary to populate the
		/// object with the keys and values.
		/// </summary>
		/// <remarks>
		/// Must be the same <paramref name="obj" /> as it was
		/// created from serializer before. Every other instance makes no
		/// sense.
		/// </remarks>
		/// <param name="sender">
		/// Instance of a <see cref="DeserializationCallbackContext" />
		/// that holds all neccesary meta data for the callback.
		/// </param>
		void IDeserializationCallback.OnDeserialization( object sender )
		{
			DeserializationCallbackContext _context = (DeserializationCallbackContext)sender;
			Hashtable _hashtable = (Hashtable)_context.Object;
			object[] _keys = (object[])_context.SerializationInfo.GetValue( "Keys", typeof( object[] ) );
			object[] _values = (object[])_context.SerializationInfo.GetValue( "Values", typeof( object[] ) );

			for( int i = 0; i < _keys.Length; i++ )
				_hashtable.Add( _keys[i], _values[i] );
		}
		#endregion

		/// <summary>
		/// Contructor
		/// </summary>
		public HashtableSerializationSurrogate()
		{
		}


		private static FieldInfo HashtableFieldInfo_buckets =
			typeof( Hashtable ).GetField( "buckets", BindingFlags.Instance | BindingFlags.NonPublic ) ?? typeof( Hashtable ).GetField( "_buckets", BindingFlags.Instance | BindingFlags.NonPublic );
	}
}
