/*
 * Wraps the result of a call: its return value, out arguments and exception. The uri, method name,
 * type name and signature come from the call passed in, and each of them is null when that call is
 * null.
 */
using System;
using System.Collections;

namespace TalraZo.System.Runtime.Remoting.Messaging
{
	/// <summary>The return of a method call, read from a stream.</summary>
	internal class MethodResponse : IMethodReturnMessage
	{
		private IMethodCallMessage call;
		private object returnValue;
		private object[] outArgs;
		private Exception exception;
		private IDictionary properties;

		internal MethodResponse( IMethodCallMessage call, object returnValue, object[] outArgs, Exception exception )
		{
			this.call = call;
			this.returnValue = returnValue;
			this.outArgs = outArgs;
			this.exception = exception;
		}

		public string Uri { get { return call == null ? null : call.Uri; } }

		public string MethodName { get { return call == null ? null : call.MethodName; } }

		public string TypeName { get { return call == null ? null : call.TypeName; } }

		public object MethodSignature { get { return call == null ? null : call.MethodSignature; } }

		/// <summary>
		/// Args gives the out arguments, so Args and OutArgs return the same array.
		/// </summary>
		public object[] Args { get { return outArgs; } }

		public object[] OutArgs { get { return outArgs; } }

		public object ReturnValue { get { return returnValue; } }

		public Exception Exception { get { return exception; } }

		public IDictionary Properties
		{
			// Made on first read and kept for later reads; MethodReturnDictionary is handed this
			// object.
			get { return properties ?? (properties = new MethodReturnDictionary( this )); }
		}
	}
}
