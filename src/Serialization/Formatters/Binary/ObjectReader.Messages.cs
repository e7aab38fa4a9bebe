using System;
using System.Globalization;
using System.IO;
using TalraZo.System.Runtime.Remoting.Messaging;

namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
	internal sealed partial class ObjectReader
	{
		private object ReadMessage( BinaryReader reader, BinaryHeader code )
		{
			throw new SerializationException( String.Format( CultureInfo.InvariantCulture, AssemblyResources.UnknownRecord, code ) );
		}

		internal static IMessage Deserialize( BinaryReader reader, bool hasHeaders, HeaderHandler handler, IMethodCallMessage methodCallMessage, BinaryFormatter formatter )
		{
			throw new NotImplementedException();
		}

		internal static IMessage Deserialize( BinaryReader reader, bool hasHeaders, HeaderHandler handler, BinaryFormatter formatter, string uri )
		{
			throw new NotImplementedException();
		}
	}
}
