using System;
using System.Collections;
using System.IO;
using TalraZo.System.Runtime.Serialization;

namespace TalraZo.System.Runtime.Remoting.Messaging
{
	/// <summary>A message: its properties.</summary>
	public interface IMessage
	{
		IDictionary Properties { get; }
	}

	/// <summary>A method message.</summary>
	public interface IMethodMessage : IMessage
	{
		string Uri { get; }
		string MethodName { get; }
		string TypeName { get; }
		object MethodSignature { get; }
		object[] Args { get; }
	}

	/// <summary>A method call.</summary>
	public interface IMethodCallMessage : IMethodMessage
	{
	}

	/// <summary>The return of a method call.</summary>
	public interface IMethodReturnMessage : IMethodMessage
	{
		Exception Exception { get; }
		object[] OutArgs { get; }
		object ReturnValue { get; }
	}

	/// <summary>Reads the headers of a stream.</summary>
	public delegate object HeaderHandler( Header[] headers );

	/// <summary>A formatter that carries remoting headers.</summary>
	public interface IRemotingFormatter : IFormatter
	{
		object Deserialize( Stream serializationStream, HeaderHandler handler );
		void Serialize( Stream serializationStream, object graph, Header[] headers );
	}
}
