using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace TalraZo.System.Runtime.Serialization
{
	/// <summary>
	/// Replaces the .NET ObjectIDGenerator. The main difference is,
	/// that the methods of this implementation are virtual, which is not
	/// the case in the .NET implementation. Therefore you can
	/// derive you own implementations and while serializing it will work correctly.
	/// </summary>
	public class ObjectIDGenerator
	{
		private long m_currentId;
		private ObjectIdTable m_objectIDs;

		#region Constructors

		/// <summary>
		/// Initializes a new instane of the <see cref="ObjectIDGenerator" />
		/// class.
		/// </summary>
		public ObjectIDGenerator()
		{
			m_objectIDs = new ObjectIdTable();
			m_currentId = 1;
		}
		#endregion

		#region Methods

		/// <summary>
		/// Gets the instance's ID. When the instance has already been
		/// mapped, the <paramref name="firstTime" /> flag is set to
		/// false and the old ID is returned. When the instance has not
		/// been mapped before, the firstTime flag is set to true and
		/// a new ID is issued to the instance.
		/// </summary>
		/// <param name="obj">Object to get the mapped ID for.</param>
		/// <param name="firstTime">The flag that gets set or removed
		/// whether or not the object has been mapped yet.</param>
		/// <returns>The ID mapped to this instance.</returns>
		public virtual long GetId( object obj, out bool firstTime )
		{
			long _id;

			if( obj == null )
				throw new ArgumentNullException( "obj" );

			if( firstTime = !m_objectIDs.TryGetValue( obj, out _id ) )
			{
				_id = m_currentId++;
				m_objectIDs.Add( obj, _id );
			}

			return _id;
		}

		/// <summary>
		/// Request to retreive the object's id. If the object
		/// has not been previously mapped, 0 is returned and no
		/// new ID is issued.
		/// </summary>
		/// <param name="obj">The object to retreive the ID for.</param>
		/// <param name="firstTime">
		/// True when this object has not been mapped before.</param>
		/// <returns>The ID, or 0.</returns>
		public virtual long HasId( object obj, out bool firstTime )
		{
			long _id;

			if( obj == null )
				throw new ArgumentNullException( "obj" );

			if( firstTime = !m_objectIDs.TryGetValue( obj, out _id ) )
				_id = 0;

			return _id;
		}
		#endregion

		#region internal methods used by Serializer only

		/// <summary>
		/// Used to issue a new ID. The Serializer will use this property
		/// only internally to obtain new IDs from within serialized type names etc...
		/// </summary>
		internal long NextId
		{
			get { return m_currentId++; }
		}

		/// <summary>
		/// Used to clear all map entries. This method is for internal
		/// use only.
		/// </summary>
		internal void Reset()
		{
			m_objectIDs.Clear();
			m_currentId = 1;
		}

		#endregion

		private sealed class ObjectIdTable : Dictionary<object, long>
		{
			public ObjectIdTable() : base( new ObjectEqualityComparer() )
			{
			}

			internal sealed class ObjectEqualityComparer : IEqualityComparer<Object>
			{
				#region IEqualityComparer<object> Members

				bool IEqualityComparer<object>.Equals( object x, object y )
				{
					if( x is string )
						return x.Equals( y );
					else
						return x == y;
				}

				int IEqualityComparer<object>.GetHashCode( object obj )
				{
					return obj.GetHashCode();
				}
				#endregion
			}
		}
	}
}
