using System;
using System.Globalization;


namespace TalraZo.System.Runtime.Serialization
{
	//Custom exception object that is used by the Serialization and Deserialization services
	[Serializable] 
	public class SerializationException : SystemException
	{
		internal static SerializationException CreateFormatted(String message, object value)
		{
			return new SerializationException(String.Format(CultureInfo.InvariantCulture, message,value));
		}


		////////////
		/// <summary> Throw a serialization exception with the given message.</summary>
		//////////

		internal static void Throw(String message)
		{
			throw CreateFormatted(message, null);
		}



		////////////
		/// <summary> Throw a serialization exception with the given message formatted with "value".</summary>
		//////////

		internal static void ThrowFormatted(String message, object value)
		{
			throw CreateFormatted(message, value);
		}


		/// <summary> Constructs a default SerializationException with an appropriate error message.</summary>
		public SerializationException()
			: base(s_message)	{}

		/// <summary> Constructs a SerializationException with a specified error message.</summary>
		/// <param name="message">The message that describes the error.</param>
		public SerializationException(String message)
			: base(message)
		{}

		/// <summary> Constructs a SerializationException with a specified error message
		/// and the root exception that is generating this exception.</summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the root cause of this exception.</param>
		public SerializationException(String message, Exception innerException)	: base(message, innerException) {}

		static string s_message = AssemblyResources.ls;
	}
}
