/*
 * Turns an object graph into binary-format records, one object at a time from a queue. Serialize
 * puts the root and the headers in the queue, and WritePending then writes each queued object as a
 * string, array or class record. Writing a member queues any reference type met for the first
 * time, so the graph goes out breadth first and each object is written once. Library and class
 * metadata are written once and later referred to by id, so StoreAssemblyName must run before any
 * record that names a library id. Library records draw their ids from the same generator as the
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TalraZo.System.Runtime.Remoting.Messaging;

namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
	/// <summary>
	/// Writes an object graph as the records of the binary format.
	/// </summary>
	internal sealed partial class ObjectWriter
	{
		/// <summary>
		/// Its Context, SurrogateSelector and TypeFormat decide how each class is written.
		/// </summary>
		private BinaryFormatter formatter;
		/// <summary>
		/// Gives an object its id the first time it is seen and the same id after that, so a shared
		/// object is written once and referred to later.
		/// </summary>
		private ObjectIDGenerator idGenerator = new ObjectIDGenerator();
		/// <summary>
		/// Objects that have an id but no record yet; a member reference can point to an object
		/// whose record comes later in the stream.
		/// </summary>
		private Queue<object> pending = new Queue<object>();
		/// <summary>
		/// Maps an assembly name to the id of its library record; the corlib assembly is never
		/// added.
		/// </summary>
		private Dictionary<string, long> libraries = new Dictionary<string, long>();
		/// <summary>
		/// Member metadata cached per type, only for types written field by field; surrogate and
		/// ISerializable types are not cached, since each instance may add different values.
		/// </summary>
		private Dictionary<Type, TypeMetadata> typeMetadata = new Dictionary<Type, TypeMetadata>();
		/// <summary>
		/// Metadata already written, with the id of the object whose record carried it; a later
		/// object of the same shape refers to that id through ClassWithId.
		/// </summary>
		private List<KeyValuePair<TypeMetadata, long>> writtenClasses = new List<KeyValuePair<TypeMetadata, long>>();

		internal ObjectWriter( BinaryFormatter formatter )
		{
			this.formatter = formatter;
		}

		/// <summary>Writes the graph (id 1, kept when it is null), then the headers (id 2), then every object they reach.</summary>
		internal void Serialize( BinaryWriter writer, object graph, Header[] headers )
		{
			if( graph == null )
			{
				writer.Write( (byte)BinaryHeader.ObjectNull );
				// A null root has no record to take its id, so an id is drawn and dropped to keep
				// the headers at id 2.
				_ = idGenerator.NextId;
			}
			else
				Enqueue( graph );
			// Headers join the queue after the root, so their record comes right after the root's
			// and before the objects the root reaches.
			if( headers != null )
				Enqueue( headers );
			WritePending( writer );
		}

		/// <summary>
		/// Returns the object's id and queues the object only the first time, so an object met
		/// twice is still written once.
		/// </summary>
		private long Enqueue( object obj )
		{
			bool firstTime;
			long id = idGenerator.GetId( obj, out firstTime );
			if( firstTime )
				pending.Enqueue( obj );
			return id;
		}

		/// <summary>
		/// Writing one object can queue more through StoreValue, so the loop ends only once
		/// everything reachable has been written.
		/// </summary>
		private void WritePending( BinaryWriter writer )
		{
			while( pending.Count > 0 )
			{
				object obj = pending.Dequeue();
				bool firstTime;
				// Every queued object already has an id, so HasId only looks it up; its firstTime
				// result is not used.
				WriteObject( writer, idGenerator.HasId( obj, out firstTime ), obj );
			}
		}

		/// <summary>
		/// Strings and arrays have records of their own; anything else takes the class path.
		/// </summary>
		private void WriteObject( BinaryWriter writer, long id, object obj )
		{
			string text = obj as string;
			Array array = obj as Array;
			if( text != null )
			{
				writer.Write( (byte)BinaryHeader.BinaryObjectString );
				writer.Write( (int)id );
				writer.Write( text );
			}
			else if( array != null )
				WriteArray( writer, id, array );
			else
				WriteClass( writer, id, obj );
		}

		private void WriteClass( BinaryWriter writer, long id, object obj )
		{
			Type type = obj.GetType();
			StreamingContext context = formatter.Context;
			// The check runs before any byte of this object is written.
			FormatterServices.CheckSerializableWithSurrogate( type, formatter.SurrogateSelector, context );
			TypeMetadata metadata;
			object values = obj;
			ISurrogateSelector selector;
			// A surrogate from the formatter's selector wins over the object's own ISerializable.
			ISerializationSurrogate surrogate = formatter.SurrogateSelector == null ? null : formatter.SurrogateSelector.GetSurrogate( type, context, out selector );
			// Both paths write the named values of a SerializationInfo instead of the fields, and
			// the metadata is built from that info every time.
			if( surrogate != null || obj is ISerializable )
			{
				SerializationInfo info = new SerializationInfo( type );
				if( surrogate != null )
					surrogate.GetObjectData( obj, info, context );
				else
					((ISerializable)obj).GetObjectData( info, context );
				metadata = new TypeMetadata( info );
				values = info;
			}
			else if( !typeMetadata.TryGetValue( type, out metadata ) )
			{
				metadata = new TypeMetadata( type, context );
				typeMetadata.Add( type, metadata );
			}

			// Info-based records always carry member types; a field-based record carries them
			// unless TypeFormat is TypesWhenNeeded.
			bool withTypes = metadata.isFromInfo || formatter.TypeFormat != FormatterTypeStyle.TypesWhenNeeded;
			long metadataId = 0;
			// Linear scan: metadataId stays 0 when no earlier record matches, and when several
			// match, the last one wins.
			foreach( KeyValuePair<TypeMetadata, long> written in writtenClasses )
				if( written.Key.IsSameTypeAs( metadata ) )
					metadataId = written.Value;

			if( metadataId != 0 )
			{
				// Short form: only this object's id and the id of the object whose record holds
				// the same metadata.
				writer.Write( (byte)BinaryHeader.ClassWithId );
				writer.Write( (int)id );
				writer.Write( (int)metadataId );
			}
			else
			{
				// Corlib classes use the System headers and carry no library id, so they need no
				// library record.
				bool system = metadata.assemblyName == TypeTable.corlibAssemblyName;
				// Library records for the class and its member types must come before the class
				// record that refers to them by id.
				StoreAssemblyName( writer, metadata.assemblyName );
				metadata.WriteAssemblyNames( this, writer );
				if( system )
					writer.Write( (byte)(withTypes ? BinaryHeader.SystemClassWithMembersAndTypes : BinaryHeader.SystemClassWithMembers) );
				else
					writer.Write( (byte)(withTypes ? BinaryHeader.ClassWithMembersAndTypes : BinaryHeader.ClassWithMembers) );
				writer.Write( (int)id );
				writer.Write( metadata.fullTypeName );
				metadata.WriteMemberInfo( this, writer, withTypes );
				// The lookup cannot miss, because StoreAssemblyName above has added every
				// non-corlib assembly.
				if( !system )
					writer.Write( (int)libraries[ metadata.assemblyName ] );
				// From now on, objects of the same shape are written as ClassWithId pointing at
				// this id.
				writtenClasses.Add( new KeyValuePair<TypeMetadata, long>( metadata, id ) );
			}

			// Values come from the object itself or from the filled SerializationInfo.
			metadata.WriteMemberValues( this, writer, values );
		}

		private void WriteArray( BinaryWriter writer, long id, Array array )
		{
			Type elementType = array.GetType().GetElementType();
			int rank = array.Rank;
			bool zeroBased = true;
			// Stays true only if every dimension starts at 0; an array created with lower bound 1
			// makes it false.
			for( int i = 0; i < rank; i++ )
				zeroBased &= array.GetLowerBound( i ) == 0;

			// A single-dimension, zero-based primitive array is written raw: the length, one type
			// code, then the values with no per-item headers and no null runs.
			if( rank == 1 && zeroBased && FormatterServices.IsSerializablePrimitive( elementType ) )
			{
				writer.Write( (byte)BinaryHeader.ArraySinglePrimitive );
				writer.Write( (int)id );
				writer.Write( array.Length );
				writer.Write( TypeTable.GetBinaryTypeCode( elementType ) );
				foreach( object value in array )
					WritePrimitive( writer, elementType, value );
				return;
			}
			// object[] and string[] need no element type information; their elements follow as
			// records below.
			if( rank == 1 && zeroBased && (elementType == typeof( object ) || elementType == typeof( string )) )
			{
				writer.Write( (byte)(elementType == typeof( object ) ? BinaryHeader.ArraySingleObject : BinaryHeader.ArraySingleString) );
				writer.Write( (int)id );
				writer.Write( array.Length );
			}
			else
			{
				// For a jagged array the innermost element type names the assembly whose library
				// record must be written first; for example, Foo[][] gives Foo.
				Type baseElementType = elementType;
				while( baseElementType.IsArray )
					baseElementType = baseElementType.GetElementType();
				string assemblyName, typeName;
				FormatterServices.GetFormattedType( baseElementType, out assemblyName, out typeName );
				StoreAssemblyName( writer, assemblyName );

				writer.Write( (byte)BinaryHeader.BinaryArray );
				writer.Write( (int)id );
				// Array kind: 0 single, 1 jagged, 2 rectangular, plus 3 when any lower bound is
				// not 0; for example, a two-dimensional array with lower bounds 1 gives 2 + 3 = 5.
				writer.Write( (byte)((rank > 1 ? 2 : elementType.IsArray ? 1 : 0) + (zeroBased ? 0 : 3)) );
				writer.Write( rank );
				for( int i = 0; i < rank; i++ )
					writer.Write( array.GetLength( i ) );
				// Lower bounds are written only in the offset forms.
				if( !zeroBased )
					for( int i = 0; i < rank; i++ )
						writer.Write( array.GetLowerBound( i ) );
				// The element's binary type comes first, then its extra type information.
				StoreTypePrefix( writer, elementType );
				StoreType( writer, elementType );
			}

			int nulls = 0;
			// A multidimensional array enumerates row by row, with the last index fastest. Runs of
			// null elements are counted and written as one null record before the next value, and
			// once more at the end.
			foreach( object value in array )
			{
				if( value == null && !FormatterServices.IsSerializablePrimitive( elementType ) )
				{
					nulls++;
					continue;
				}
				WriteNulls( writer, nulls );
				nulls = 0;
				StoreValue( writer, elementType, value );
			}
			WriteNulls( writer, nulls );
		}

		/// <summary>
		/// Zero writes nothing and 1 writes ObjectNull. From 2 to 255 it writes
		/// ObjectNullMultiple256 with a byte count, and larger counts use ObjectNullMultiple with
		/// an int count, so 300 nulls take one header plus the int 300.
		/// </summary>
		private static void WriteNulls( BinaryWriter writer, int count )
		{
			if( count == 1 )
				writer.Write( (byte)BinaryHeader.ObjectNull );
			else if( count > 1 && count < 256 )
			{
				writer.Write( (byte)BinaryHeader.ObjectNullMultiple256 );
				writer.Write( (byte)count );
			}
			else if( count > 1 )
			{
				writer.Write( (byte)BinaryHeader.ObjectNullMultiple );
				writer.Write( count );
			}
		}

		/// <summary>Writes the library record of an assembly once, before a record names it.</summary>
		internal void StoreAssemblyName( BinaryWriter writer, string assemblyName )
		{
			// Each assembly gets one library record per stream; later calls return at once.
			if( assemblyName == TypeTable.corlibAssemblyName || libraries.ContainsKey( assemblyName ) )
				return;
			// The library id is drawn from the object id generator.
			long id = idGenerator.NextId;
			libraries.Add( assemblyName, id );
			writer.Write( (byte)BinaryHeader.BinaryLibrary );
			writer.Write( (int)id );
			writer.Write( assemblyName );
		}

		/// <summary>Writes the binary type of a member.</summary>
		internal static void StoreTypePrefix( BinaryWriter writer, Type type )
		{
			writer.Write( (byte)TypeTable.GetTypePrefix( type ) );
		}

		/// <summary>Writes the additional type information of a member.</summary>
		internal void StoreType( BinaryWriter writer, Type type )
		{
			string assemblyName, typeName;
			// The extra information depends on the binary type: the primitive code, the element
			// code of a primitive array, a name for a corlib class, or a name and library id for
			// any other class. Other kinds write nothing.
			switch( TypeTable.GetTypePrefix( type ) )
			{
				case TypePrefix.PrimitiveType:
					writer.Write( TypeTable.GetBinaryTypeCode( type ) );
					break;
				case TypePrefix.ArrayOfPrimitiveTypes:
					writer.Write( TypeTable.GetBinaryTypeCode( type.GetElementType() ) );
					break;
				case TypePrefix.RuntimeType:
					FormatterServices.GetFormattedType( type, out assemblyName, out typeName );
					writer.Write( typeName );
					break;
				case TypePrefix.GenericType:
					FormatterServices.GetFormattedType( type, out assemblyName, out typeName );
					writer.Write( typeName );
					// Throws KeyNotFoundException unless StoreAssemblyName has already run for
					// this assembly.
					writer.Write( (int)libraries[ assemblyName ] );
					break;
			}
		}

		/// <summary>Writes a member value: raw for a primitive member, else a record.</summary>
		internal void StoreValue( BinaryWriter writer, Type type, object value )
		{
			// A member declared primitive carries its value raw, with no record header.
			if( TypeTable.GetTypePrefix( type ) == TypePrefix.PrimitiveType )
			{
				WritePrimitive( writer, type, value );
				return;
			}
			if( value == null )
			{
				writer.Write( (byte)BinaryHeader.ObjectNull );
				return;
			}
			Type valueType = value.GetType();
			// A boxed primitive in a member of another declared type, such as an int in an object
			// field, is written with its type code.
			if( FormatterServices.IsSerializablePrimitive( valueType ) )
			{
				writer.Write( (byte)BinaryHeader.MemberPrimitiveTyped );
				writer.Write( TypeTable.GetBinaryTypeCode( valueType ) );
				WritePrimitive( writer, valueType, value );
				return;
			}
			bool firstTime;
			// A struct value is written inline here as a class record instead of being queued.
			if( valueType.IsValueType )
			{
				WriteClass( writer, idGenerator.GetId( value, out firstTime ), value );
				return;
			}
			long id = idGenerator.GetId( value, out firstTime );
			// A string seen for the first time is written inline; any later use of the same string
			// becomes a MemberReference to this id.
			if( firstTime && value is string )
			{
				writer.Write( (byte)BinaryHeader.BinaryObjectString );
				writer.Write( (int)id );
				writer.Write( (string)value );
				return;
			}
			// Other reference types are queued for WritePending and only referenced here, so
			// cycles do not recurse.
			if( firstTime )
				pending.Enqueue( value );
			writer.Write( (byte)BinaryHeader.MemberReference );
			writer.Write( (int)id );
		}

		internal static void WritePrimitive( BinaryWriter writer, Type type, object value )
		{
			// Type codes not listed below write nothing.
			switch( (PrimitiveType)TypeTable.GetBinaryTypeCode( type ) )
			{
				case PrimitiveType.Boolean: writer.Write( (bool)value ); break;
				case PrimitiveType.Byte: writer.Write( (byte)value ); break;
				case PrimitiveType.Char: writer.Write( (char)value ); break;
				// Decimal is written as an invariant-culture string, so 1.5m becomes "1.5".
				case PrimitiveType.Decimal: writer.Write( ((decimal)value).ToString( CultureInfo.InvariantCulture ) ); break;
				case PrimitiveType.Double: writer.Write( (double)value ); break;
				case PrimitiveType.Int16: writer.Write( (short)value ); break;
				case PrimitiveType.Int32: writer.Write( (int)value ); break;
				case PrimitiveType.Int64: writer.Write( (long)value ); break;
				case PrimitiveType.SByte: writer.Write( (sbyte)value ); break;
				case PrimitiveType.Single: writer.Write( (float)value ); break;
				case PrimitiveType.TimeSpan: writer.Write( ((TimeSpan)value).Ticks ); break;
				case PrimitiveType.DateTime:
					DateTime date = (DateTime)value;
					// Kind goes into the top two bits of the ticks: Utc (1) sets bit 62, Local (2)
					// sets bit 63, and Unspecified leaves the ticks unchanged.
					writer.Write( date.Ticks | ((long)date.Kind << 62) );
					break;
				case PrimitiveType.UInt16: writer.Write( (ushort)value ); break;
				case PrimitiveType.UInt32: writer.Write( (uint)value ); break;
				case PrimitiveType.UInt64: writer.Write( (ulong)value ); break;
				case PrimitiveType.String: writer.Write( (string)value ); break;
			}
		}
	}
}
