using System;
using System.Runtime.Serialization;
using System.Collections;
using System.Data;
using System.Collections.Specialized;

namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
  /// <summary>
  /// This is the only publicly visible class of this namespace.
  /// The whole mechanic takes place in the <see cref="Register" />
  /// method, which will correctly register the surrogates inside
  /// of a <see cref="TalraZo.System.Runtime.Serialization.SurrogateSelector" />.
  /// </summary>
  public sealed class BinarySurrogates
  {
    /// <summary>
    /// Registers neccesary implemented surrogates inside
    /// of a given <see cref="SurrogateSelector" /> for a
    /// given <see cref="StreamingContext" />.
    /// </summary>
    /// <remarks>
    /// The surrogates bind to the following types:
    /// <pre>
    /// <see cref="DataSet" />
    /// <see cref="DataTable" />
    /// <see cref="Type" />
    /// <see cref="DBNull" />
    /// <see cref="Hashtable" />
    /// <see cref="PropertyCollection" />
    /// <see cref="Exception" />
    /// <see cref="NameObjectCollectionBase" />
    /// </pre>
    /// </remarks>
    /// <param name="selector">
    /// A <see cref="SurrogateSelector" /> instance in which
    /// the surrogates shell be registered.
    /// </param>
    /// <param name="streamingContext">
    /// The <see cref="StreamingContext" /> for which the 
    /// surrogates should be valid.
    /// </param>
    public static void Register( SurrogateSelector selector, StreamingContext streamingContext )
    {
      if( selector == null )
				throw new ArgumentNullException( "selector" );

      //  DataSet Surrogate
      //  It is neccesary, because DataSet performs a check if there is written everything into the SerializationInfo graph as it is specified.
      selector.AddSurrogate( typeof( DataSet ), streamingContext, new DataSetSerializationSurrogate() );

      //  DataTable Surrogate
      //  It is neccesary, because DataSet performs a check if there is written everything into the SerializationInfo graph as it is specified.
      selector.AddSurrogate( typeof( DataTable ), streamingContext, new DataTableSerializationSurrogate() );

      //  Type Surrogate
      //  Neccesary, because Microsoft sets wild stuff inside.
      selector.AddSurrogate( typeof( Type ).GetType(), streamingContext, new TypeSerializationSurrogate() );

      //  DBNull Surrogate
      //  It is neccesary, because DataSet contains Property somewhere, which holds a reference to DBNull.Value.
      //  DBNull::ISerializable is not implemented correctly and does not support an object graph.
      selector.AddSurrogate( typeof( DBNull ), streamingContext, new DBNullSerializationSurrogate() );
      
      //  Hashtable Surrogate
      //  Hashtable cannot be serialized because of a faulty implementation.
      selector.AddSurrogate( typeof( Hashtable ), streamingContext, new HashtableSerializationSurrogate() );

      //  PropertyCollection Surrogate
      //  Hashtable cannot be serialized because of a faulty implementation.
      selector.AddSurrogate( typeof( PropertyCollection ), streamingContext, new HashtableSerializationSurrogate() );
      
      //  Exception Surrogate
      //  Some Exceptions contain properties that don't implement ISerializable and therefore
      //  cannot be serialized. In most cases they are of ST type and quite useless.
      //  It's necessary especially for the ADO.NET exceptions.
      selector.AddSurrogate( typeof( Exception ), streamingContext, new ExceptionSerializationSurrogate() );


      //  NameObjectCollectionBase Surrogate
      selector.AddSurrogate( typeof( NameObjectCollectionBase ), streamingContext, new NameObjectCollectionBaseSerializationSurogate() );
    }

		private BinarySurrogates()
		{
			throw new NotSupportedException();
		}
  }
}
