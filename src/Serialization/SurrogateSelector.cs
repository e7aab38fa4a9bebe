using System;
using System.Collections;

namespace TalraZo.System.Runtime.Serialization
{
  /// <summary>
  /// Binds a type to his surrogate. You can register a surrogate
  /// in a selector for every <see cref="Type" />.
  /// </summary>
  public class SurrogateSelector : ISurrogateSelector
  {
    ISurrogateSelector m_next;

    private sealed class SurrogateKey
    {
      internal StreamingContext StreamContext;
      internal Type ObjectType;

      internal SurrogateKey( Type type, StreamingContext context )
      {
        ObjectType = type;
        StreamContext = context;
      }

      public override int GetHashCode()
      {
        return ObjectType.GetHashCode();
      }
    }

    private sealed class SurrogateTable : Hashtable
    {
      public SurrogateTable( int size ) : base( size )
      {
      }
      
      protected override bool KeyEquals( object key, object item )
      {
        SurrogateKey _item = (SurrogateKey)item;
        SurrogateKey _key = (SurrogateKey)key;
        return _key.ObjectType == _item.ObjectType && 
          (_key.StreamContext.state & _item.StreamContext.state) == _item.StreamContext.state &&
          _key.StreamContext.Context == _item.StreamContext.Context;
      }
    }

    private SurrogateTable m_hashTable;

    /// <summary>
    /// Initializes a new instance of the <see cref="SurrogateSelector" />.
    /// </summary>
    public SurrogateSelector()
    {
      m_hashTable = new SurrogateTable( 8 );
    }

    /// <summary>
    /// Adds a constructor surrogate to the list.
    /// </summary>
    public virtual void AddSurrogate( Type type, StreamingContext context, ISerializationSurrogate surrogate )
    {
      if( type == null )
        throw new ArgumentNullException( "type" );

      if( surrogate == null )
        throw new ArgumentNullException( "surrogate" );

      SurrogateKey _key = new SurrogateKey( type, context );
      if( m_hashTable[ _key ] != null )
        throw new ArgumentException( AssemblyResources.ml );

      m_hashTable.Add( _key, surrogate );
    }

    /// <summary>
    /// In the chain of surrogate selectors, insert the given selector
    /// immediately. Will add to the end of the chain
    /// </summary>
    public virtual void ChainSelector( ISurrogateSelector selector )
    {
      if( selector == null )
        throw new ArgumentNullException( "selector" );

      if( selector == this )
        throw new SerializationException( AssemblyResources.lr );

      if( !WalkChain( selector ) )
        throw new ArgumentException( AssemblyResources.mn, "selector" );

      ISurrogateSelector _testchain = selector.GetNextSelector();
      ISurrogateSelector _last = selector;

      //  Find end of chain supplied, guarding against cycles
      while( _testchain != null && _testchain != this )
      {
        _last = _testchain;
        _testchain = _testchain.GetNextSelector();
      }
      if( _testchain == this )
        throw new ArgumentException( AssemblyResources.mm, "selector" );

      _testchain = selector;
      ISurrogateSelector _clocker = selector;

      while( _testchain != null )
      {
        if( _testchain == _last )
          _testchain = GetNextSelector();
        else
          _testchain = _testchain.GetNextSelector();

        if( _testchain == null )
          break;

        if( _testchain == _clocker ) //  Cycle Detection
          throw new ArgumentException( AssemblyResources.mm, "selector" );

        if( _testchain == _last )
          _testchain = GetNextSelector();
        else
          _testchain = _testchain.GetNextSelector();

        if( _clocker == _last )
          _clocker = GetNextSelector();
        else
          _clocker = _clocker.GetNextSelector();

        if( _testchain == _clocker )    //  Cycle Detection
          throw new ArgumentException( AssemblyResources.mm, "selector" );
      }

      ISurrogateSelector _oldNext = m_next;
      m_next = selector;

      if( _oldNext != null )
        _last.ChainSelector( _oldNext );
    }

    /// <summary>
    /// Returns the next selector in the chain.
    /// </summary>
    public virtual ISurrogateSelector GetNextSelector()
    {
      return m_next;
    }

    /// <summary>
    /// Gets the <see cref="ISerializationSurrogate" /> for a given <see cref="Type" />.
    /// </summary>
    public virtual ISerializationSurrogate GetSurrogate( Type type, StreamingContext context, out ISurrogateSelector selector )
    {
			#region PreConditions

			if( type == null ) throw new ArgumentNullException( "type" );

			#endregion

			selector = null;

			for( ; type != typeof( object ); type = type.BaseType )
			{
				selector = this;

				SurrogateKey _key = new SurrogateKey( type, context );
				ISerializationSurrogate _surrogate = (ISerializationSurrogate)m_hashTable[ _key ];

				if( _surrogate != null )
					return _surrogate;

				if( m_next != null )
				{
					_surrogate = m_next.GetSurrogate( type, context, out selector );
					if( _surrogate != null )
						return _surrogate;
				}
			}
			return null;
		}

    private static bool WalkChain( ISurrogateSelector start )
    {
      ISurrogateSelector _this = start;
      ISurrogateSelector _next = start;

      while( _this != null )
      {
        //  Advance one
        _this = _this.GetNextSelector();
        if( _this == null )
          return true;
        if( _this == _next )    //  Cycle Detection
          return false;

        //  Advance two, and one of the two
        _this = _this.GetNextSelector();
        _next = _next.GetNextSelector();

        if( _this == _next )    //  Cycle Detection
          return false;
      }
      return true;
    }

    /// <summary>
    /// Removes a constructor surrogate from the list.
    /// </summary>
    public virtual void RemoveSurrogate( Type type, StreamingContext context )
    {
			#region PreConditions

			if( type == null ) throw new ArgumentNullException( "type" );

			#endregion

			SurrogateKey key = new SurrogateKey( type, context );
			m_hashTable.Remove( key );
    }
  }
}
