/*
 * An immutable triple of name, value and type that describes one serialized member, as returned by
 * SerializationInfoEnumerator. Only code in this assembly can build a filled entry; a default
 * instance has all three members null.
 */
namespace TalraZo.System.Runtime.Serialization
{
    using global::System;

    public struct SerializationEntry
    {
        private Type type;
        private object value;
        private string name;
        public object Value
        {
            get
            {
                return this.value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }

        public Type ObjectType
        {
            get
            {
                return this.type;
            }
        }
        internal SerializationEntry(string entryName, object entryValue, Type entryType)
        {
            this.value = entryValue;
            this.name = entryName;
            this.type = entryType;
        }

       
    }
}
