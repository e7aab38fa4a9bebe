/*
 * Holds a method call read from a stream as values fixed at construction and shows them through
 * IMethodCallMessage.
 */
using System;
using System.Collections;

namespace TalraZo.System.Runtime.Remoting.Messaging
{
	/// <summary>A method call read from a stream.</summary>
	internal class MethodCall : IMethodCallMessage
	{
		private string uri;
		private string methodName;
		private string typeName;
		private object methodSignature;
		private object[] args;
		private IDictionary properties;

		internal MethodCall( string uri, string methodName, string typeName, object methodSignature, object[] args )
		{
			this.uri = uri;
			this.methodName = methodName;
			this.typeName = typeName;
			this.methodSignature = methodSignature;
			this.args = args;
		}

		public string Uri { get { return uri; } }

		public string MethodName { get { return methodName; } }

		public string TypeName { get { return typeName; } }

		public object MethodSignature { get { return methodSignature; } }

		public object[] Args { get { return args; } }

		public IDictionary Properties
		{
			// The property dictionary is made on first access and kept. It reads its fixed keys
			// back through this object's getters, so its values follow what those getters return.
			get { return properties ?? (properties = new MethodDictionary( this )); }
		}
	}
}
