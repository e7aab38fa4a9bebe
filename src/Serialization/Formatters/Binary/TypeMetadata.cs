using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
	/// <summary>
	/// Holds the metadata of a <see cref="Type" /> that is written
	/// while serializing: its names and either its serializable
	/// members or the <see cref="SerializationInfo" /> it was
	/// bootstrapped from.
	/// </summary>
	internal sealed class TypeMetadata
	{

		#region Members

		/// <summary>Assembly name for the <see cref="Type" />.</summary>
		internal string assemblyName;
		/// <summary>Type name for the <see cref="Type" />.</summary>
		internal string fullTypeName;
		/// <summary>Flag: Created from a <see cref="SerializationInfo" /> or not.</summary>
		internal bool isFromInfo;
		/// <summary><see cref="MemberInfo" /> of the <see cref="Type" />'s fields.</summary>
		internal MemberInfo[] members;
		/// <summary><see cref="SerializationInfo" /> generated while serializing this <see cref="Type" />.</summary>
		internal SerializationInfo serializationInfo;
		#endregion

		#region Contructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="type"><see cref="Type" /> for metadata.</param>
		/// <param name="context"><see cref="StreamingContext" />.</param>
		internal TypeMetadata( Type type, StreamingContext context )
		{
			FormatterServices.GetFormattedType( type, out assemblyName, out fullTypeName );
			members = FormatterServices.GetSerializableMembers( type, context );
		}
		/// <summary>
		/// Botstrap constructor
		/// </summary>
		/// <param name="info">Bootstraped <see cref="SerializationInfo" />.</param>
		internal TypeMetadata( SerializationInfo info )
		{
			isFromInfo = true;
			fullTypeName = info.FullTypeName;
			assemblyName = info.AssemblyName;
			serializationInfo = info;
		}
		#endregion

		#region Methods

		/// <summary>
		/// Writes the assemblies of the member types through the <paramref name="serializer" />.
		/// </summary>
		/// <param name="serializer"><see cref="ObjectWriter" /> used internally.</param>
		/// <param name="writer"><see cref="BinaryWriter" /> stream.</param>
		internal void WriteAssemblyNames( ObjectWriter serializer, BinaryWriter writer )
		{
			string _assemblyName, _typeName;

			//
			//	For bootstrapping we store metadata values that are supposed to come from
			//	<see cref="ISerializable" /> Object's <see cref="GetObjectData" /> method.
			//
			if( serializationInfo != null )
			{
				Type[] _types = serializationInfo.ElementTypes;
				for( int i = 0; i < serializationInfo.ElementCount; i++ )
				{
					Type _type = _types[ i ];
					while( _type.IsArray )
						_type = _type.GetElementType();

					FormatterServices.GetFormattedType( _type, out _assemblyName, out _typeName );
					serializer.StoreAssemblyName( writer, _assemblyName );
				}
				return;
			}

			//
			//	Just a regular type.
			//
			for( int i = 0; i < members.Length; i++ )
			{
				Type _type = ((FieldInfo)members[ i ]).FieldType;
				while( _type.IsArray )
					_type = _type.GetElementType();
				FormatterServices.GetFormattedType( _type, out _assemblyName, out _typeName );
				serializer.StoreAssemblyName( writer, _assemblyName );
			}
		}

		internal void WriteMemberInfo( ObjectWriter serializer, BinaryWriter writer, bool withTypes )
		{
			if( serializationInfo != null )
			{
				Type[] _types = serializationInfo.ElementTypes;
				string[] _names = serializationInfo.ElementNames;

				writer.Write( serializationInfo.ElementCount );
				for( int i = 0; i < serializationInfo.ElementCount; i++ )
					writer.Write( _names[ i ] );
				for( int i = 0; i < serializationInfo.ElementCount; i++ )
					ObjectWriter.StoreTypePrefix( writer, _types[ i ] );
				for( int i = 0; i < serializationInfo.ElementCount; i++ )
					serializer.StoreType( writer, _types[ i ] );
				return;
			}

			writer.Write( members.Length );
			for( int i = 0; i < members.Length; i++ )
				writer.Write( members[ i ].Name );
			if( withTypes )
			{
				for( int i = 0; i < members.Length; i++ )
					ObjectWriter.StoreTypePrefix( writer, ((FieldInfo)members[ i ]).FieldType );
				for( int i = 0; i < members.Length; i++ )
					serializer.StoreType( writer, ((FieldInfo)members[ i ]).FieldType );
			}
		}

		internal void WriteMemberValues( ObjectWriter serializer, BinaryWriter writer, object obj )
		{
			#region Bootstrapping

			if( serializationInfo != null )
			{
				SerializationInfo _info = (SerializationInfo)obj;
				Type[] _types = _info.ElementTypes;
				object[] _objects = _info.ElementObjects;

				for( int i = 0; i < _info.ElementCount; i++ )
					serializer.StoreValue( writer, _types[ i ], _objects[ i ] );

				return;
			}

			#endregion

			for( int i = 0; i < members.Length; i++ )
			{
				FieldInfo _field = (FieldInfo)members[ i ];
				serializer.StoreValue( writer, _field.FieldType, _field.GetValue( obj ) );
			}
		}

		internal bool IsSameTypeAs( TypeMetadata metaData )
		{
			if( serializationInfo != null )
				return metaData.serializationInfo != null && serializationInfo.compareWith( metaData.serializationInfo );

			return assemblyName == metaData.assemblyName && fullTypeName == metaData.fullTypeName;
		}

		#endregion
	}
}
