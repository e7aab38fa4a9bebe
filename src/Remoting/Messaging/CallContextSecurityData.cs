/*
 * Holds per-call security data for remoting messages, plus fixed key strings for message
 * dictionaries. CallContextSecurityData wraps one PrincipalHolder. Clone copies that reference
 * into a new instance, so both instances share the same holder, and HasInfo reports whether a
 * holder is set.
 */
namespace TalraZo.System.Runtime.Remoting.Messaging
{
    using TalraZo.System.Security.Principal;
    using global::System;

    [Serializable]
    internal class CallContextSecurityData : ICloneable
    {
        private PrincipalHolder principal;

        public object Clone()
        {
            CallContextSecurityData data = new CallContextSecurityData();
            data.principal = this.principal;
            return data;
        } 
        
        internal bool HasInfo
        {
            get {return (this.principal != null); }
        }

        internal PrincipalHolder Principal
        {
            get
            {
                return this.principal;
            }
            set
            {
                this.principal = value;
            }
        }    

    }
    
    internal class MessagingKeys
    {
        // Message dictionary key strings
        internal const string UriKey = "__Uri";
        /// <summary>
        /// This key and UriKey are also entries of MethodCallKeys below.
        /// </summary>
        internal const string CallContextKey = "__CallContext";

        // Location to call Known method strings
        static internal string[] MethodCallKeys = {UriKey, "__MethodName", "__MethodSignature","__TypeName","__Args",CallContextKey};
    }
}
