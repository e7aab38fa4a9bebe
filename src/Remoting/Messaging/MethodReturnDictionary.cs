namespace TalraZo.System.Runtime.Remoting.Messaging
{
	/// <summary>
	/// Message dictionary of a method return message. Uses the exception
	/// keys when the message carries an exception.
	/// </summary>
	internal class MethodReturnDictionary : MethodDictionary
	{
		public static string[] InternalReturnKeys = new string[] { "__Uri", "__MethodName", "__TypeName", "__MethodSignature", "__OutArgs", "__Return", "__CallContext" };
		public static string[] InternalExceptionKeys = new string[] { "__CallContext" };

		public MethodReturnDictionary(IMethodReturnMessage message) : base(message)
		{
			if (message.Exception == null)
				MethodKeys = InternalReturnKeys;
			else
				MethodKeys = InternalExceptionKeys;
		}
	}
}
