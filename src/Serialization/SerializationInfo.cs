/*
 * Collects the named values an object is written as, in the order they were added, along with the
 * assembly and type names the stream records for it. Values and their types sit in parallel lists
 * indexed like the names. The element properties and the enumerator read them back in that order,
 * and compareWith uses the same order to decide whether two infos can share class metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalraZo.System.Runtime.Serialization
{
	/// <summary>
	/// Holds the named values that an object is serialized as, with the
	/// names of the type that the stream gives for it.
	/// </summary>
	public sealed class SerializationInfo
	{
		/// <summary>
		/// The same index in names, values and types refers to one entry.
		/// </summary>
		private List<string> names = new List<string>();
		private List<object> values = new List<object>();
		private List<Type> types = new List<Type>();
		private string fullTypeName;
		private string assemblyName;

		public SerializationInfo( Type type )
		{
			if( type == null )
				throw new ArgumentNullException( "type" );
			// Fills both assemblyName and fullTypeName.
			SetType( type );
		}

		public string FullTypeName
		{
			get { return fullTypeName; }
			set { fullTypeName = value; }
		}

		public string AssemblyName
		{
			get { return assemblyName; }
			set { assemblyName = value; }
		}

		/// <summary>Sets the type that the stream names for the object.</summary>
		public void SetType( Type type )
		{
			FormatterServices.GetFormattedType( type, out assemblyName, out fullTypeName );
		}

		public void AddValue( string name, object value, Type type )
		{
			if( name == null )
				throw new ArgumentNullException( "name" );
			if( type == null )
				throw new ArgumentNullException( "type" );
			// Names are unique, so a second value under the same name is rejected.
			if( names.Contains( name ) )
				throw new SerializationException( String.Format( CultureInfo.InvariantCulture, AssemblyResources.DuplicateValue, name ) );
			names.Add( name );
			values.Add( value );
			types.Add( type );
		}

		public void AddValue( string name, object value )
		{
			// A null value is recorded with type object.
			AddValue( name, value, value == null ? typeof( object ) : value.GetType() );
		}

		public void AddValue( string name, int value )
		{
			AddValue( name, value, typeof( int ) );
		}

		public object GetValue( string name, Type type )
		{
			int index = names.IndexOf( name );
			if( index < 0 )
				throw new SerializationException( String.Format( CultureInfo.InvariantCulture, AssemblyResources.ValueNotFound, name ) );
			object value = values[ index ];
			// Returned as stored when it is null, already of the requested type, or not
			// IConvertible; otherwise it is converted, so a stored long 5 requested as int gives
			// 5.
			if( value == null || type.IsInstanceOfType( value ) || !( value is IConvertible ) )
				return value;
			return Convert.ChangeType( value, type, CultureInfo.InvariantCulture );
		}

		public string GetString( string name )
		{
			return (string)GetValue( name, typeof( string ) );
		}

		public int GetInt32( string name )
		{
			return (int)GetValue( name, typeof( int ) );
		}

		public bool GetBoolean( string name )
		{
			return (bool)GetValue( name, typeof( bool ) );
		}

		public SerializationInfoEnumerator GetEnumerator()
		{
			return new SerializationInfoEnumerator( ElementNames, ElementObjects, ElementTypes, names.Count );
		}

		internal int ElementCount
		{
			get { return names.Count; }
		}

		internal string[] ElementNames
		{
			// Each call returns a new array.
			get { return names.ToArray(); }
		}

		internal Type[] ElementTypes
		{
			get { return types.ToArray(); }
		}

		internal object[] ElementObjects
		{
			get { return values.ToArray(); }
		}

		/// <summary>Whether the other info is written under the same class metadata.</summary>
		internal bool compareWith( SerializationInfo other )
		{
			// Requires the same type and assembly names, and the same member names and types in
			// the same order; values are not compared.
			if( other.fullTypeName != fullTypeName || other.assemblyName != assemblyName || other.names.Count != names.Count )
				return false;
			for( int i = 0; i < names.Count; i++ )
				if( other.names[ i ] != names[ i ] || other.types[ i ] != types[ i ] )
					return false;
			return true;
		}
	}
}
