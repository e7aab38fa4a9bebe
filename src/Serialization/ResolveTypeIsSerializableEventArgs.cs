/*
 * Carries a type and a writable boolean answer through the ResolveTypeIsSerializable event.
 * Handlers, such as the one in DictionarySerializationSurrogate, overwrite Result for the types
 * they recognise.
 */
namespace TalraZo.System.Runtime.Serialization
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text;

    public class ResolveTypeIsSerializableEventArgs : EventArgs
    {
        private Type mType;
        private bool mResult;

        public ResolveTypeIsSerializableEventArgs(Type type, bool result)
        {
            this.mType = type;
            this.mResult = result;
        }

        public Type Type
        {
            get
            {
                return this.mType;
            }
        }

        public bool Result
        {
            get
            {
                return this.mResult;
            }
            set
            {
                this.mResult = value;
            }
        }
    }
}
