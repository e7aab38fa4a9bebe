using System;
using System.IO;
using TalraZo.System.Runtime.Remoting.Messaging;

namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
	internal sealed partial class ObjectWriter
	{
		internal static void Serialize( BinaryWriter writer, BinaryFormatter formatter, IMethodCallMessage message, Header[] headers )
		{
			throw new NotImplementedException();
		}

		internal static void Serialize( BinaryWriter writer, BinaryFormatter formatter, IMethodReturnMessage message, Header[] headers )
		{
			throw new NotImplementedException();
		}
	}
}
