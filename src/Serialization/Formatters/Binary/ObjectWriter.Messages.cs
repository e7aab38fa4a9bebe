using System;
using System.Collections.Generic;
using System.IO;
using TalraZo.System.Runtime.Remoting.Messaging;

namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
	/// <summary>Flags of the MethodCall and MethodReturn records.</summary>
	[Flags]
	internal enum MessageFlags
	{
		NoArgs = 0x1,
		ArgsInline = 0x2,
		ArgsIsArray = 0x4,
		ArgsInArray = 0x8,
		NoContext = 0x10,
		ContextInline = 0x20,
		ContextInArray = 0x40,
		MethodSignatureInArray = 0x80,
		PropertiesInArray = 0x100,
		NoReturnValue = 0x200,
		ReturnValueVoid = 0x400,
		ReturnValueInline = 0x800,
		ReturnValueInArray = 0x1000,
		ExceptionInArray = 0x2000
	}

	internal sealed partial class ObjectWriter
	{
		/// <summary>Writes a MethodCall record: the args inline, or in the array that follows with the signature.</summary>
		internal static void Serialize( BinaryWriter writer, BinaryFormatter formatter, IMethodCallMessage message, Header[] headers )
		{
			List<object> array = new List<object>();
			MessageFlags flags = MessageFlags.NoContext | StoreArgs( message.Args, array );
			if( message.MethodSignature != null )
			{
				flags |= MessageFlags.MethodSignatureInArray;
				array.Add( message.MethodSignature );
			}
			object root = GetRoot( ref flags, array );
			writer.Write( (byte)BinaryHeader.MethodCall );
			writer.Write( (int)flags );
			WriteValue( writer, message.MethodName );
			WriteValue( writer, message.TypeName );
			if( (flags & MessageFlags.ArgsInline) != 0 )
				WriteArgs( writer, message.Args );
			WriteRoot( writer, formatter, root, headers );
		}

		/// <summary>Writes a MethodReturn record: the out args and the return value inline or in the array, or the exception in the array.</summary>
		internal static void Serialize( BinaryWriter writer, BinaryFormatter formatter, IMethodReturnMessage message, Header[] headers )
		{
			List<object> array = new List<object>();
			MessageFlags flags = MessageFlags.NoContext | (message.Exception != null ? MessageFlags.NoArgs : StoreArgs( message.OutArgs, array ));
			object value = message.ReturnValue;
			if( value == null || message.Exception != null )
				flags |= MessageFlags.NoReturnValue;
			else if( IsInline( value ) )
				flags |= MessageFlags.ReturnValueInline;
			else
			{
				flags |= MessageFlags.ReturnValueInArray;
				array.Add( value );
			}
			if( message.Exception != null )
			{
				flags |= MessageFlags.ExceptionInArray;
				array.Add( message.Exception );
			}
			object root = GetRoot( ref flags, array );
			writer.Write( (byte)BinaryHeader.MethodReturn );
			writer.Write( (int)flags );
			if( (flags & MessageFlags.ReturnValueInline) != 0 )
				WriteValue( writer, value );
			if( (flags & MessageFlags.ArgsInline) != 0 )
				WriteArgs( writer, message.OutArgs );
			WriteRoot( writer, formatter, root, headers );
		}

		private static bool IsInline( object value )
		{
			return value == null || value is string || FormatterServices.IsSerializablePrimitive( value.GetType() );
		}

		private static MessageFlags StoreArgs( object[] args, List<object> array )
		{
			if( args == null || args.Length == 0 )
				return MessageFlags.NoArgs;
			if( Array.TrueForAll( args, IsInline ) )
				return MessageFlags.ArgsInline;
			array.Add( args );
			return MessageFlags.ArgsInArray;
		}

		/// <summary>The object written after the record: the args themselves when they are all it holds.</summary>
		private static object GetRoot( ref MessageFlags flags, List<object> array )
		{
			if( array.Count == 1 && (flags & MessageFlags.ArgsInArray) != 0 )
			{
				flags ^= MessageFlags.ArgsInArray | MessageFlags.ArgsIsArray;
				return array[ 0 ];
			}
			return array.Count == 0 ? null : array.ToArray();
		}

		/// <summary>A value with its PrimitiveType code: 17 for null, 18 and the string for a string.</summary>
		private static void WriteValue( BinaryWriter writer, object value )
		{
			if( value == null )
			{
				writer.Write( (byte)PrimitiveType.Null );
				return;
			}
			writer.Write( TypeTable.GetBinaryTypeCode( value.GetType() ) );
			WritePrimitive( writer, value.GetType(), value );
		}

		private static void WriteArgs( BinaryWriter writer, object[] args )
		{
			writer.Write( args.Length );
			foreach( object arg in args )
				WriteValue( writer, arg );
		}

		/// <summary>Writes the array (id 1) and the headers (id 2) with a selector a remoting layer can chain into, then MessageEnd.</summary>
		private static void WriteRoot( BinaryWriter writer, BinaryFormatter formatter, object root, Header[] headers )
		{
			if( root != null || headers != null )
			{
				SurrogateSelector selector = new SurrogateSelector();
				if( formatter.SurrogateSelector != null )
					selector.ChainSelector( formatter.SurrogateSelector );
				FormatterServices.OnChainRemotingSurrogateSelector( selector, formatter.Context );
				BinaryFormatter rootFormatter = new BinaryFormatter( selector, formatter.Context );
				rootFormatter.TypeFormat = formatter.TypeFormat;
				rootFormatter.AssemblyFormat = formatter.AssemblyFormat;
				new ObjectWriter( rootFormatter ).Serialize( writer, root, headers );
			}
			writer.Write( (byte)BinaryHeader.MessageEnd );
		}
	}
}
