/*
 * Turns a stream of binary-format records back into objects. ReadRecords loops until MessageEnd
 * and sends each record on by its first byte. Class records read or reuse metadata that maps
 * stream member names to local fields. Objects and arrays are registered with an ObjectManager
 * under their stream ids, and member values are read recursively. A reference to an id not yet
 * registered comes back as a Deferred, which the caller turns into a recorded fixup. After the
 * last record the manager applies fixups and raises callbacks, and Deserialize returns object id
 * 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using TalraZo.System.Runtime.Remoting.Messaging;

namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
	/// <summary>
	/// Reads the records of the binary format back into an object graph.
	/// </summary>
	internal sealed partial class ObjectReader
	{
		private BinaryFormatter formatter;
		private ObjectManager manager;
		/// <summary>
		/// Maps library id to assembly name. BinaryLibrary records fill it, and class and
		/// generic-type records look names up in it by id.
		/// </summary>
		private Dictionary<long, string> libraries = new Dictionary<long, string>();
		/// <summary>
		/// Keyed by the id of the object whose record defined the metadata, so a later ClassWithId
		/// record can reuse it.
		/// </summary>
		private Dictionary<long, ClassMetadata> classes = new Dictionary<long, ClassMetadata>();

		/// <summary>The members of a class record, as the stream lays them out.</summary>
		private sealed class ClassMetadata
		{
			internal Type Type;
			internal string[] Names;
			internal TypePrefix[] BinaryTypes;
			/// <summary>
			/// Per member, whatever ReadTypeInfo gave: a boxed primitive code byte, a type name, a
			/// name-and-library pair, or null.
			/// </summary>
			internal object[] TypeInfos;
			/// <summary>
			/// Null when UsesInfo is set. Otherwise each slot holds the local member with the
			/// stream's name, or null when the local type has none, and that member's value is then
			/// read and dropped.
			/// </summary>
			internal MemberInfo[] Members;
			/// <summary>
			/// Set for ISerializable types and for types the surrogate selector covers; their
			/// values go into a SerializationInfo rather than into fields.
			/// </summary>
			internal bool UsesInfo;
		}

		/// <summary>A reference to an object that can't be used yet.</summary>
		private sealed class Deferred
		{
			/// <summary>
			/// The stream id still awaited; callers pass it to the manager as the source of the
			/// fixup.
			/// </summary>
			internal long Id;
		}

		/// <summary>A run of null array elements.</summary>
		private sealed class NullRun
		{
			/// <summary>
			/// Number of null elements in a row; ReadArray moves its position past that many.
			/// </summary>
			internal int Count;
		}

		internal ObjectReader( BinaryFormatter formatter )
		{
			this.formatter = formatter;
			manager = new ObjectManager( formatter.SurrogateSelector, formatter.Context );
		}

		/// <summary>Reads the records up to MessageEnd; gives the root (id 1) and the headers (id 2).</summary>
		internal object Deserialize( BinaryReader reader, bool hasHeaders, out Header[] headers )
		{
			ReadRecords( reader );
			// Header id 2 is looked up only when hasHeaders is set.
			headers = hasHeaders ? ToHeaders( manager.GetObject( 2 ) ) : null;
			return manager.GetObject( 1 );
		}

		private void ReadRecords( BinaryReader reader )
		{
			BinaryHeader code;
			// Top-level records are read with no container, member or index.
			while( (code = (BinaryHeader)reader.ReadByte()) != BinaryHeader.MessageEnd )
				ReadRecord( reader, code, 0, null, null );
			// Fixups run only after every record is read, so a reference to an object defined
			// later in the stream can still be filled. Callbacks come after the fixups.
			manager.DoFixups();
			manager.RaiseDeserializationEvent();
		}

		private static Header[] ToHeaders( object value )
		{
			object[] values = value as object[];
			// Null passes through, and an array already typed Header[] is returned as it is.
			// Otherwise the elements are copied into a new Header[], which throws if any element
			// is not a Header.
			if( values == null || values is Header[] )
				return (Header[])values;
			Header[] headers = new Header[ values.Length ];
			Array.Copy( values, headers, values.Length );
			return headers;
		}

		private object ReadRecord( BinaryReader reader, BinaryHeader code, long containerId, MemberInfo member, int[] index )
		{
			long id;
			switch( code )
			{
				case BinaryHeader.BinaryLibrary:
					id = reader.ReadInt32();
					libraries[ id ] = reader.ReadString();
					// A library record has no value of its own, so the record after it is read in
					// its place with the same container arguments.
					return ReadRecord( reader, (BinaryHeader)reader.ReadByte(), containerId, member, index );
				case BinaryHeader.ObjectNull:
					return null;
				case BinaryHeader.ObjectNullMultiple256:
					// The count is one byte here, up to 255; ObjectNullMultiple carries a
					// four-byte count.
					return new NullRun { Count = reader.ReadByte() };
				case BinaryHeader.ObjectNullMultiple:
					return new NullRun { Count = reader.ReadInt32() };
				case BinaryHeader.MemberPrimitiveTyped:
					return ReadPrimitive( reader, reader.ReadByte() );
				case BinaryHeader.MemberReference:
					// Gives the object if its id is already registered, or a Deferred that the
					// caller must turn into a fixup.
					return Reference( reader.ReadInt32() );
				case BinaryHeader.BinaryObjectString:
					id = reader.ReadInt32();
					string text = reader.ReadString();
					// Registered so that later MemberReference records to this id resolve to this
					// string.
					manager.RegisterObject( text, id, null, 0, null, null );
					return text;
				case BinaryHeader.ClassWithId:
					id = reader.ReadInt32();
					// The second int is the id of an earlier object whose metadata is reused; an
					// id never seen throws KeyNotFoundException.
					return ReadClass( reader, id, classes[ reader.ReadInt32() ], containerId, member, index );
				case BinaryHeader.SystemClassWithMembers:
				case BinaryHeader.ClassWithMembers:
				case BinaryHeader.SystemClassWithMembersAndTypes:
				case BinaryHeader.ClassWithMembersAndTypes:
					id = reader.ReadInt32();
					ClassMetadata metadata = ReadClassInfo( reader, code );
					// Stored under the new object's id, which is how a later ClassWithId finds it.
					classes[ id ] = metadata;
					return ReadClass( reader, id, metadata, containerId, member, index );
				case BinaryHeader.BinaryArray:
				case BinaryHeader.ArraySinglePrimitive:
				case BinaryHeader.ArraySingleObject:
				case BinaryHeader.ArraySingleString:
					return ReadArray( reader, code );
				default:
					// Every other code, unknown ones included, goes to ReadMessage, which throws
					// unless the code is MethodCall or MethodReturn.
					return ReadMessage( reader, code );
			}
		}

		private object Reference( long id )
		{
			object obj;
			return manager.TryGetObject( id, out obj ) ? obj : new Deferred { Id = id };
		}

		private ClassMetadata ReadClassInfo( BinaryReader reader, BinaryHeader code )
		{
			ClassMetadata metadata = new ClassMetadata();
			string typeName = reader.ReadString();
			int count = reader.ReadInt32();
			metadata.Names = new string[ count ];
			metadata.BinaryTypes = new TypePrefix[ count ];
			metadata.TypeInfos = new object[ count ];
			for( int i = 0; i < count; i++ )
			{
				metadata.Names[ i ] = reader.ReadString();
				// Default for records without types: each member is a full record, except
				// primitive fields, which are changed further down.
				metadata.BinaryTypes[ i ] = TypePrefix.ObjectType;
			}
			bool withTypes = code == BinaryHeader.SystemClassWithMembersAndTypes || code == BinaryHeader.ClassWithMembersAndTypes;
			if( withTypes )
			{
				for( int i = 0; i < count; i++ )
					metadata.BinaryTypes[ i ] = (TypePrefix)reader.ReadByte();
				for( int i = 0; i < count; i++ )
					metadata.TypeInfos[ i ] = ReadTypeInfo( reader, metadata.BinaryTypes[ i ] );
			}
			// Only the non-System record codes carry a library id; the System ones resolve against
			// the runtime assembly.
			string assemblyName = code == BinaryHeader.ClassWithMembers || code == BinaryHeader.ClassWithMembersAndTypes ? libraries[ reader.ReadInt32() ] : null;
			metadata.Type = ResolveType( assemblyName, typeName );
			// Checked against the formatter's FilterLevel before ReadClass makes any instance of
			// the type.
			FormatterServices.CheckTypeSecurity( metadata.Type, formatter.FilterLevel );

			ISurrogateSelector selector;
			metadata.UsesInfo = typeof( ISerializable ).IsAssignableFrom( metadata.Type ) ||
				(formatter.SurrogateSelector != null && formatter.SurrogateSelector.GetSurrogate( metadata.Type, formatter.Context, out selector ) != null);
			if( !metadata.UsesInfo )
			{
				MemberInfo[] members = FormatterServices.GetSerializableMembers( metadata.Type, formatter.Context );
				metadata.Members = new MemberInfo[ count ];
				for( int i = 0; i < count; i++ )
				{
					// Matched by name only. The member is then cast to FieldInfo, so it is taken
					// to be a field.
					metadata.Members[ i ] = Array.Find( members, m => m.Name == metadata.Names[ i ] );
					// Without member types a primitive member is a bare value of its local field's type.
					Type fieldType = metadata.Members[ i ] == null ? null : ((FieldInfo)metadata.Members[ i ]).FieldType;
					// For example, a record without types that gives member Age while the local
					// Age field is an int marks that member primitive with the code TypeTable
					// gives for int. Its value is then read by ReadPrimitive directly instead of
					// as a record.
					if( !withTypes && fieldType != null && TypeTable.GetTypePrefix( fieldType ) == TypePrefix.PrimitiveType )
					{
						metadata.BinaryTypes[ i ] = TypePrefix.PrimitiveType;
						metadata.TypeInfos[ i ] = TypeTable.GetBinaryTypeCode( fieldType );
					}
				}
			}
			return metadata;
		}

		private object ReadTypeInfo( BinaryReader reader, TypePrefix binaryType )
		{
			switch( binaryType )
			{
				case TypePrefix.PrimitiveType:
				case TypePrefix.ArrayOfPrimitiveTypes:
					// A one-byte code boxed as byte; GetMemberType and ReadValue unbox it with
					// (byte).
					return reader.ReadByte();
				case TypePrefix.RuntimeType:
					return reader.ReadString();
				case TypePrefix.GenericType:
					string typeName = reader.ReadString();
					// The name is resolved later with the assembly name that this library id maps
					// to.
					return new KeyValuePair<string, long>( typeName, reader.ReadInt32() );
				default:
					return null;
			}
		}

		private Type GetMemberType( TypePrefix binaryType, object typeInfo )
		{
			switch( binaryType )
			{
				case TypePrefix.PrimitiveType:
					return TypeTable.GetPrimitiveType( (byte)typeInfo );
				case TypePrefix.ArrayOfPrimitiveTypes:
					return TypeTable.GetPrimitiveType( (byte)typeInfo ).MakeArrayType();
				case TypePrefix.String:
					return typeof( string );
				case TypePrefix.ArrayOfObjects:
					return typeof( object[] );
				case TypePrefix.ArrayOfStrings:
					return typeof( string[] );
				case TypePrefix.RuntimeType:
					return ResolveType( null, (string)typeInfo );
				case TypePrefix.GenericType:
					KeyValuePair<string, long> name = (KeyValuePair<string, long>)typeInfo;
					return ResolveType( libraries[ name.Value ], name.Key );
				default:
					// ObjectType, and any prefix not listed, maps to object.
					return typeof( object );
			}
		}

		/// <summary>Binds the names a stream gives to a type; a null assembly is the runtime's.</summary>
		private Type ResolveType( string assemblyName, string typeName )
		{
			// The binder gets the first try; with no assembly it is handed the runtime assembly
			// name.
			Type type = formatter.Binder == null ? null : formatter.Binder.BindToType( assemblyName ?? TypeTable.corlibAssemblyName, typeName );
			// For runtime types a redirect wins, then the runtime assembly, then Type.GetType.
			if( type == null && assemblyName == null && !FormatterServices.TryGetRuntimeTypeRedirect( typeName, out type ) )
				type = TypeTable.corlibAssembly.GetType( typeName, false ) ?? Type.GetType( typeName, false );
			// For a named assembly a type redirect wins; otherwise an assembly redirect may rename
			// the assembly before it is loaded.
			if( type == null && assemblyName != null && !FormatterServices.TryGetTypeRedirect( assemblyName, typeName, out type ) )
			{
				FormatterServices.TryApplyAssemblyRedirect( ref assemblyName );
				Assembly assembly = LoadAssembly( assemblyName );
				if( assembly != null )
					type = FormatterServices.GetTypeFromAssembly( assembly, typeName ) ?? Type.GetType( typeName + ", " + assembly.FullName, false );
			}
			if( type == null )
				throw new SerializationException( String.Format( CultureInfo.InvariantCulture, AssemblyResources.TypeNotFound, typeName + ", " + assemblyName ) );
			return type;
		}

		/// <summary>Loads an assembly by its simple or its full name, as the formatter's AssemblyFormat says.</summary>
		private Assembly LoadAssembly( string assemblyName )
		{
			AssemblyName name = new AssemblyName( assemblyName );
			// Simple style matches on the short name alone, so any loaded version counts;
			// otherwise the full name must match exactly.
			bool simple = formatter.AssemblyFormat == FormatterAssemblyStyle.Simple;
			foreach( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
				if( simple ? assembly.GetName().Name == name.Name : assembly.FullName == assemblyName )
					return assembly;
			try
			{
				Assembly loaded = Assembly.Load( simple ? name.Name : assemblyName );
				// A full-name load that comes back with a different full name counts as not found.
				return simple || loaded.FullName == assemblyName ? loaded : null;
			}
			catch( IOException )
			{
				return null;
			}
		}

		private object ReadClass( BinaryReader reader, long id, ClassMetadata metadata, long containerId, MemberInfo member, int[] index )
		{
			// Made without running a constructor, so fields stay at their defaults until the
			// stream or a fixup sets them.
			object obj = FormatterServices.GetUninitializedObject( metadata.Type );
			SerializationInfo info = metadata.UsesInfo ? new SerializationInfo( metadata.Type ) : null;
			// Container id, member and index are passed on only for value types; reference types
			// are registered with none.
			if( !metadata.Type.IsValueType )
			{
				containerId = 0;
				member = null;
				index = null;
			}
			manager.RegisterObject( obj, id, info, containerId, member, index );
			for( int i = 0; i < metadata.Names.Length; i++ )
			{
				MemberInfo field = info == null ? metadata.Members[ i ] : null;
				// This object's id is passed as the container, so a nested struct is registered
				// against it.
				object value = ReadValue( reader, metadata.BinaryTypes[ i ], metadata.TypeInfos[ i ], id, field, null );
				Deferred deferred = value as Deferred;
				if( info != null && deferred != null )
					manager.RecordDelayedFixup( id, metadata.Names[ i ], deferred.Id );
				else if( info != null )
					info.AddValue( metadata.Names[ i ], value, value == null ? typeof( object ) : value.GetType() );
				else if( field != null && deferred != null )
					manager.RecordFixup( id, field, deferred.Id );
				else if( field != null )
					((FieldInfo)field).SetValue( obj, value );
			}
			// A struct is returned as its boxed value. A reference type goes through Reference,
			// which looks the object up by id.
			return metadata.Type.IsValueType ? obj : Reference( id );
		}

		private object ReadValue( BinaryReader reader, TypePrefix binaryType, object typeInfo, long containerId, MemberInfo member, int[] index )
		{
			if( binaryType == TypePrefix.PrimitiveType )
				return ReadPrimitive( reader, (byte)typeInfo );
			return ReadRecord( reader, (BinaryHeader)reader.ReadByte(), containerId, member, index );
		}

		private object ReadArray( BinaryReader reader, BinaryHeader code )
		{
			long id = reader.ReadInt32();
			Array array;
			TypePrefix binaryType = TypePrefix.ObjectType;
			object typeInfo = null;
			if( code == BinaryHeader.BinaryArray )
			{
				int kind = reader.ReadByte();
				int[] lengths = new int[ reader.ReadInt32() ];
				int[] lowerBounds = new int[ lengths.Length ];
				for( int i = 0; i < lengths.Length; i++ )
					lengths[ i ] = reader.ReadInt32();
				// Kinds 3 and above carry lower bounds after the lengths.
				if( kind >= 3 )
					for( int i = 0; i < lengths.Length; i++ )
						lowerBounds[ i ] = reader.ReadInt32();
				binaryType = (TypePrefix)reader.ReadByte();
				typeInfo = ReadTypeInfo( reader, binaryType );
				Type elementType = GetMemberType( binaryType, typeInfo );
				array = kind >= 3 ? Array.CreateInstance( elementType, lengths, lowerBounds ) : Array.CreateInstance( elementType, lengths );
			}
			else
			{
				int length = reader.ReadInt32();
				if( code == BinaryHeader.ArraySinglePrimitive )
				{
					typeInfo = reader.ReadByte();
					binaryType = TypePrefix.PrimitiveType;
				}
				else if( code == BinaryHeader.ArraySingleString )
					binaryType = TypePrefix.String;
				// Single-dimension records hold objects by default, primitives with a code byte,
				// or strings.
				array = Array.CreateInstance( GetMemberType( binaryType, typeInfo ), length );
			}
			// Registered before its elements are read, so an element record that refers to this id
			// finds the array.
			manager.RegisterObject( array, id, null, 0, null, null );

			// Holds the current element position, starting at each dimension's lower bound.
			int[] index = new int[ array.Rank ];
			for( int i = 0; i < index.Length; i++ )
				index[ i ] = array.GetLowerBound( i );
			for( int n = 0; n < array.Length; )
			{
				// A copy is passed because index keeps changing as the loop advances.
				object value = ReadValue( reader, binaryType, typeInfo, id, null, (int[])index.Clone() );
				NullRun nulls = value as NullRun;
				int count = nulls == null ? 1 : nulls.Count;
				Deferred deferred = value as Deferred;
				// A deferred element gets a fixup at the current position; elements in a null run
				// keep their default value.
				if( deferred != null )
					manager.RecordArrayElementFixup( id, (int[])index.Clone(), deferred.Id );
				else if( nulls == null )
					array.SetValue( value, index );
				// Advances like an odometer: the last dimension grows, wraps to its lower bound at
				// its end and carries into the one before, while the first never wraps; n counts
				// the elements. In a 2x3 array, [0,2] becomes [1,0], and a null run of 4 from
				// [0,1] ends at [1,2].
				for( int k = 0; k < count; k++, n++ )
					for( int d = index.Length - 1; d >= 0 && ++index[ d ] == array.GetLowerBound( d ) + array.GetLength( d ) && d > 0; d-- )
						index[ d ] = array.GetLowerBound( d );
			}
			// Returned through Reference, so the caller gets the registered array by id.
			return Reference( id );
		}

		internal static object ReadPrimitive( BinaryReader reader, byte code )
		{
			switch( (PrimitiveType)code )
			{
				case PrimitiveType.Boolean: return reader.ReadBoolean();
				case PrimitiveType.Byte: return reader.ReadByte();
				case PrimitiveType.Char: return reader.ReadChar();
				// Decimals are stored as invariant-culture text, not as binary.
				case PrimitiveType.Decimal: return decimal.Parse( reader.ReadString(), CultureInfo.InvariantCulture );
				case PrimitiveType.Double: return reader.ReadDouble();
				case PrimitiveType.Int16: return reader.ReadInt16();
				case PrimitiveType.Int32: return reader.ReadInt32();
				case PrimitiveType.Int64: return reader.ReadInt64();
				case PrimitiveType.SByte: return reader.ReadSByte();
				case PrimitiveType.Single: return reader.ReadSingle();
				case PrimitiveType.TimeSpan: return new TimeSpan( reader.ReadInt64() );
				case PrimitiveType.DateTime:
					long data = reader.ReadInt64();
					// The top two bits hold the kind and the other 62 the ticks; 3 is read as
					// Local. For example, top bits 01 give Utc.
					int kind = (int)((ulong)data >> 62);
					return new DateTime( data & 0x3FFFFFFFFFFFFFFF, kind == 3 ? DateTimeKind.Local : (DateTimeKind)kind );
				case PrimitiveType.UInt16: return reader.ReadUInt16();
				case PrimitiveType.UInt32: return reader.ReadUInt32();
				case PrimitiveType.UInt64: return reader.ReadUInt64();
				case PrimitiveType.Null: return null;
				case PrimitiveType.String: return reader.ReadString();
				default:
					// An unknown code, such as 4, throws with the UnknownRecord text.
					throw new SerializationException( String.Format( CultureInfo.InvariantCulture, AssemblyResources.UnknownRecord, code ) );
			}
		}
	}
}
