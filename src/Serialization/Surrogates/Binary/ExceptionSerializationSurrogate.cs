using System;
using System.Runtime.Serialization;
using System.Reflection;

namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
	/// <summary>
	/// This serialization surrogate implements the
	/// <see cref="ISerializationSurrogate" /> interface for <see cref="Exception" />.
	/// The interface demands, that the two Methods 
	/// <see cref="ISerializationSurrogate.GetObjectData" /> and
	/// <see cref="ISerializationSurrogate.SetObjectData" /> is implmented.
	/// To get more informations about this surrogate
	/// call the <see cref="GetObjectData" /> or <see cref="SetObjectData" />
	/// method.
	/// </summary>
	public class ExceptionSerializationSurrogate : 
		ISerializationSurrogate
	{
		private static readonly FieldInfo __hResult;
		private static readonly FieldInfo __innerException;
		private static readonly FieldInfo __message;


		static ExceptionSerializationSurrogate()
		{
			__hResult = typeof( Exception ).GetField( "_HResult", BindingFlags.NonPublic | BindingFlags.Instance );
			__innerException = typeof( Exception ).GetField( "_innerException", BindingFlags.NonPublic | BindingFlags.Instance );
			__message = typeof( Exception ).GetField( "_message", BindingFlags.NonPublic | BindingFlags.Instance );
		}


		/// <summary>
		/// It takes the <paramref name="obj" /> graph and
		/// stores everything in the <paramref name="info" /> object.
		/// </summary>
		/// <remarks>
		/// The current implementation put the following informations into
		/// the <paramref name="info" />:
		/// <pre>
		/// <b>ClassName</b>		string
		/// The name of the exception class.
		/// 
		/// <b>Message</b>		string
		/// Exception message.
		/// 
		/// <b>Data</b>			<see cref="global::System.Collections.IDictionary">IDictionary</see>
		/// Additional data.
		/// 
		/// <b>InnerException</b>	<see cref="Exception" />
		/// Inner Exception
		/// 
		/// <b>HelpURL</b>		string
		/// 
		/// <b>StackTraceString</b>	string
		/// Stack trace.
		/// 
		/// <b>RemoteStackTraceString</b>	string
		/// Remote stack trace.
		/// 
		/// <b>RemoteStackIndex</b>	int
		/// Remote stack index.
		/// 
		/// <b>ExceptionMethod</b>	string
		/// 
		/// <b>HResult</b>		int
		/// Internal error code.
		/// 
		/// <b>Source</b>		string
		/// Source of the exception.
		/// </pre>
		/// </remarks>
		/// <param name="obj">Graph</param>
		/// <param name="info">Objects container.</param>
		/// <param name="context"><see cref="StreamingContext" /> of the serialization process.</param>
		void ISerializationSurrogate.GetObjectData( object obj, SerializationInfo info, StreamingContext context )
		{
			Exception exception = (Exception)obj;
			info.AddValue( "ClassName", exception.GetType().ToString(), typeof( string ) );
			info.AddValue( "Message", exception.Message, typeof( string ) );
			info.AddValue( "Data", null, typeof( global::System.Collections.IDictionary ) );
			info.AddValue( "InnerException", exception.InnerException, typeof( Exception ) );
			info.AddValue( "HelpURL", null, typeof( string ) );
			info.AddValue( "StackTraceString", exception.StackTrace, typeof( string ) );
			info.AddValue( "RemoteStackTraceString", null, typeof( string ) );
			info.AddValue( "RemoteStackIndex", 0, typeof( int ) );
			info.AddValue( "ExceptionMethod", null, typeof( string ) );
			info.AddValue( "HResult", __hResult != null ? __hResult.GetValue( exception ) : 0, typeof( int ) );
			info.AddValue( "Source", null, typeof( string ) );
		}

		/// <summary>
		/// It takes the exception from the <paramref name="info" /> object and
		/// sets is to the <paramref name="obj" />.
		/// </summary>
		/// <remarks>
		/// It is assumed, that the <paramref name="info" /> contains
		/// the following members:
		/// <pre>
		/// <b>Message</b> string
		/// <b>InnerException</b> Exception
		/// <b>HResult</b> int
		/// </pre>
		/// </remarks>
		/// <param name="obj">Graph</param>
		/// <param name="info">Objects container.</param>
		/// <param name="context"><see cref="StreamingContext" />Of the serialization process.</param>
		/// <param name="selector"><see cref="ISurrogateSelector" /> of the serialization process.</param>
		/// <returns>The given <paramref name="obj" />.</returns>
		object ISerializationSurrogate.SetObjectData( object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector )
		{
			if( info == null )
				throw new ArgumentNullException( "info" );

			if( __message != null )
				__message.SetValue( obj, info.GetString( "Message" ) );

			if( __innerException != null )
				__innerException.SetValue( obj, info.GetValue( "InnerException", typeof( Exception ) ) );

			if( __hResult != null )
				__hResult.SetValue( obj, info.GetInt32( "HResult" ) );

			return obj;
		}

	}
}
