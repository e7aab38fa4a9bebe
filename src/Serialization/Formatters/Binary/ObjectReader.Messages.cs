/*
 * Reads remoting method-call and method-return messages. ReadMessage is reached from the general
 * record reader and stores the message flags plus any inline method name, type name, return value
 * and arguments in fields. The two static Deserialize overloads then read the whole stream and
 * take the root object array. They use those flags to pick the arguments, return value, exception
 * or signature out of it, and build a MethodResponse or a MethodCall. ReadMessage must have run
 * before Has or GetArgs is asked, since both read its fields.
 */
using System;
using System.Globalization;
using System.IO;
using TalraZo.System.Runtime.Remoting.Messaging;

namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
	internal sealed partial class ObjectReader
	{
		private MessageFlags messageFlags;
		private string methodName;
		private string typeName;
		private object returnValue;
		private object[] inlineArgs;

		/// <summary>Reads a MethodCall or MethodReturn record into the fields of this reader.</summary>
		private object ReadMessage( BinaryReader reader, BinaryHeader code )
		{
			// ReadRecord sends every unlisted record code here, so this check is what rejects
			// unknown records.
			if( code != BinaryHeader.MethodCall && code != BinaryHeader.MethodReturn )
				throw new SerializationException( String.Format( CultureInfo.InvariantCulture, AssemblyResources.UnknownRecord, code ) );
			// Every later Has check reads these flags, so they must be set before anything below.
			messageFlags = (MessageFlags)reader.ReadInt32();
			if( code == BinaryHeader.MethodCall )
			{
				methodName = (string)ReadPrimitive( reader, reader.ReadByte() );
				typeName = (string)ReadPrimitive( reader, reader.ReadByte() );
			}
			else if( Has( MessageFlags.ReturnValueInline ) )
				returnValue = ReadPrimitive( reader, reader.ReadByte() );
			// The inline context value is read only to move past its bytes; it is thrown away.
			if( Has( MessageFlags.ContextInline ) )
				ReadPrimitive( reader, reader.ReadByte() );
			if( Has( MessageFlags.ArgsInline ) )
			{
				// A count comes first, then each argument with its own primitive code byte.
				inlineArgs = new object[ reader.ReadInt32() ];
				for( int i = 0; i < inlineArgs.Length; i++ )
					inlineArgs[ i ] = ReadPrimitive( reader, reader.ReadByte() );
			}
			// The record itself has no value; its content lives in the fields set above.
			return null;
		}

		/// <summary>Reads the return for the call: its return value, out args or exception.</summary>
		internal static IMessage Deserialize( BinaryReader reader, bool hasHeaders, HeaderHandler handler, IMethodCallMessage methodCallMessage, BinaryFormatter formatter )
		{
			ObjectReader objectReader = new ObjectReader( formatter );
			object[] array = objectReader.ReadMessageArray( reader, hasHeaders, handler );
			int next = 0;
			object[] outArgs = objectReader.GetArgs( array, ref next );
			// next has moved past the out arguments when they were in the array. For example, with
			// ArgsInArray and ReturnValueInArray, array[0] holds the out arguments and array[1]
			// the return value.
			object value = objectReader.Has( MessageFlags.ReturnValueInArray ) ? array[ next++ ] : objectReader.returnValue;
			// The exception sits at next, after any arguments and return value that were stored in
			// the array.
			Exception exception = objectReader.Has( MessageFlags.ExceptionInArray ) ? (Exception)array[ next ] : null;
			return new MethodResponse( methodCallMessage, value, outArgs, exception );
		}

		/// <summary>Reads a call to the object at the uri.</summary>
		internal static IMessage Deserialize( BinaryReader reader, bool hasHeaders, HeaderHandler handler, BinaryFormatter formatter, string uri )
		{
			ObjectReader objectReader = new ObjectReader( formatter );
			object[] array = objectReader.ReadMessageArray( reader, hasHeaders, handler );
			int next = 0;
			object[] args = objectReader.GetArgs( array, ref next );
			object signature = objectReader.Has( MessageFlags.MethodSignatureInArray ) ? array[ next ] : null;
			return new MethodCall( uri, objectReader.methodName, objectReader.typeName, signature, args );
		}

		/// <summary>Reads the records up to MessageEnd, hands the headers to the handler, gives the array after the record.</summary>
		private object[] ReadMessageArray( BinaryReader reader, bool hasHeaders, HeaderHandler handler )
		{
			Header[] headers;
			// headers stays null unless hasHeaders is set, and the handler is then called with
			// null.
			object root = Deserialize( reader, hasHeaders, out headers );
			if( handler != null )
				handler( headers );
			// A root that is not an object array gives null here.
			return root as object[];
		}

		private object[] GetArgs( object[] array, ref int next )
		{
			// ArgsIsArray means the whole root array is the argument list, and next is left as it
			// is.
			if( Has( MessageFlags.ArgsIsArray ) )
				return array;
			if( Has( MessageFlags.ArgsInArray ) )
				return (object[])array[ next++ ];
			// Falls back to the inline arguments, or to an empty array when none were read.
			return inlineArgs ?? new object[ 0 ];
		}

		private bool Has( MessageFlags flag )
		{
			return (messageFlags & flag) != 0;
		}
	}
}
