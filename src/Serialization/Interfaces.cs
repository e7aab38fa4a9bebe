using System;
using System.IO;

namespace TalraZo.System.Runtime.Serialization
{
	/// <summary>Lets an object control its own serialization.</summary>
	public interface ISerializable
	{
		void GetObjectData( SerializationInfo info, StreamingContext context );
	}

	/// <summary>Serializes and deserializes objects on behalf of another type.</summary>
	public interface ISerializationSurrogate
	{
		void GetObjectData( object obj, SerializationInfo info, StreamingContext context );
		object SetObjectData( object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector );
	}

	/// <summary>Finds the surrogate of a type.</summary>
	public interface ISurrogateSelector
	{
		void ChainSelector( ISurrogateSelector selector );
		ISurrogateSelector GetNextSelector();
		ISerializationSurrogate GetSurrogate( Type type, StreamingContext context, out ISurrogateSelector selector );
	}

	/// <summary>Called once the whole object graph has been deserialized.</summary>
	public interface IDeserializationCallback
	{
		void OnDeserialization( object sender );
	}

	/// <summary>An object that stands for another object.</summary>
	public interface IObjectReference
	{
		object GetRealObject( StreamingContext context );
	}

	/// <summary>Serializes and deserializes object graphs.</summary>
	public interface IFormatter
	{
		SerializationBinder Binder { get; set; }
		StreamingContext Context { get; set; }
		ISurrogateSelector SurrogateSelector { get; set; }
		object Deserialize( Stream serializationStream );
		void Serialize( Stream serializationStream, object graph );
	}

	/// <summary>The source or destination of a serialized stream.</summary>
	[Flags]
	public enum StreamingContextStates
	{
		CrossProcess = 0x01,
		CrossMachine = 0x02,
		File = 0x04,
		Persistence = 0x08,
		Remoting = 0x10,
		Other = 0x20,
		Clone = 0x40,
		CrossAppDomain = 0x80,
		All = 0xFF
	}

	public delegate void ResolveTypeIsSerializableEventHandler( object sender, ResolveTypeIsSerializableEventArgs e );

	public delegate void ResolveObjectConstructionEventHandler( object sender, ResolveObjectConstructionEventArgs e );

	public delegate void ChainRemotingSurrogateSelectorEventHandler( object sender, ChainRemotingSurrogateSelectorEventArgs e );

	/// <summary>Carries the selector that remoting arguments are written with.</summary>
	public class ChainRemotingSurrogateSelectorEventArgs : EventArgs
	{
		private ISurrogateSelector _selector;
		private StreamingContext _context;

		public ChainRemotingSurrogateSelectorEventArgs( ISurrogateSelector selector, StreamingContext context )
		{
			_selector = selector;
			_context = context;
		}

		public ISurrogateSelector Selector { get { return _selector; } }

		public StreamingContext Context { get { return _context; } }
	}
}
