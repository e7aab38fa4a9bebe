using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;

namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
	/// <summary>
	/// Serialization surrogate for the <see cref="LinkedList{T}" />.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class LinkedListSerializationSurrogate<T> : 
		IDeserializationCallback, 
		ISerializationSurrogate 
	{

		#region ISerializationSurrogate

		/// <summary>
		/// Takes the relevant informations from the object graph's root:
		/// The <see cref="LinkedList{T}" /> and stores it
		/// inside of the <see cref="SerializationInfo" />.
		/// </summary>
		/// <remarks>
		/// The stored <see cref="LinkedList{T}" /> informations are:
		/// <pre>
		/// <b>Version</b>	int
		/// Number of modifications that have been made to the list.
		/// 
		/// <b>Count</b>	int
		/// Number of items in the list.
		/// 
		/// <b>Data</b>	T[]
		/// All items of the <see cref="LinkedList{T}" />; only stored
		/// when the list is not empty.
		/// </pre>
		/// </remarks>
		/// <param name="obj">Object graph's root.</param>
		/// <param name="info">Object container.</param>
		/// <param name="context">Current <see cref="StreamingContext" />.</param>
		void ISerializationSurrogate.GetObjectData( object obj, SerializationInfo info, StreamingContext context )
		{
			LinkedList<T> linkedList = (LinkedList<T>)obj;

			Type _genType = typeof( LinkedList<T> );

			FieldInfo _version = _genType.GetField( 
				"version",
				BindingFlags.NonPublic | BindingFlags.Instance );

			info.AddValue( "Version", (int)_version.GetValue( obj ) );
			info.AddValue( "Count", linkedList.Count );

			if( linkedList.Count != 0 )
			{
				T[] _data = new T[ linkedList.Count ];
				linkedList.CopyTo( _data, 0 );

				info.AddValue( "Data", _data, typeof( T[] ) );
			}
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
		/// list with the stored items.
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
			LinkedList<T> _linkedList = (LinkedList<T>)_context.Object;

			int _version = _context.SerializationInfo.GetInt32( "Version" );

			if( _context.SerializationInfo.GetInt32( "Count" ) != 0 )
			{
				T[] _data = (T[])_context.SerializationInfo.GetValue( "Data", typeof( T[] ) );
				for( int i = 0; i < _data.Length; i++ )
					_linkedList.AddLast( _data[ i ] );
			}


			Type _genType = typeof( LinkedList<T> );

			FieldInfo _versionField = _genType.GetField( 
				"version",
				BindingFlags.NonPublic | BindingFlags.Instance );

			_versionField.SetValue( _linkedList, _version );
		}
		#endregion
	}
}
