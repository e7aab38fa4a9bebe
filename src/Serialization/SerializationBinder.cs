using System;
using System.Runtime.Serialization;


namespace TalraZo.System.Runtime.Serialization
{
	#region SerializationBinder class

	/// <summary>
	/// Binds a serialized assembly and type name to a <see cref="Type" />.
	/// </summary>
	[Serializable]
	public abstract class SerializationBinder
	{
		/// <summary>
		/// Returns the <see cref="Type" /> for the given names.
		/// </summary>
		/// <param name="assemblyName">Name of the serialized assembly.</param>
		/// <param name="typeName">Name of the serialized type.</param>
		/// <returns>The bound type.</returns>
		public abstract Type BindToType( string assemblyName, string typeName );
	}
	#endregion

	#region ResolveObjectConstructionEventArgs class

	/// <summary>
	/// Provides data for resolving the type and the instance of an object
	/// that is to be constructed.
	/// </summary>
	public class ResolveObjectConstructionEventArgs : EventArgs
	{
		Type _type;
		object _objectToBeMapped;

		/// <summary>
		/// Initializes a new instance of the <see cref="ResolveObjectConstructionEventArgs" />
		/// class.
		/// </summary>
		/// <param name="type">The supposed type that was originally contained within the stream.</param>
		public ResolveObjectConstructionEventArgs( Type type ) { _type = type; }

		/// <summary>
		/// Gets the type that was looked up. This reflects either the result from
		/// the Construction type mapping or the original type if no type map
		/// is installed. Within the event's handler this is the currently mapped
		/// type that is passed into the event. When this event handler has set another 
		/// type this updated type will be used as the resulting type.
		/// </summary>
		public Type Type { get { return _type; } set { _type = value; } }

		/// <summary>
		/// Gets the object that matches the mapping. This is intended
		/// to return an instance of the object that is of the type given
		/// by the Type property. This instance is used to create the actual
		/// instance of the resolved type. On previous events this property
		/// is set to null. When a previous event handler wants to set its
		/// mapped instance it needs to set this property. Setting this
		/// property also prevents default construction of the object, baing
		/// it either through a construction surrogate or through the built 
		/// in mechanism, if surrogates aren't available.
		/// </summary>
		public Object Result { get { return _objectToBeMapped; } set { _objectToBeMapped = value; } }
	}
	#endregion

}
