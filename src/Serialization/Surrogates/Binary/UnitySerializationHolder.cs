/*
 * Writes DBNull and Type values as three named entries, Data, UnityType and AssemblyName, and
 * turns such entries back into DBNull.Value or a loaded Type. The DBNull and Type surrogates read
 * back by building a holder from the info and calling GetRealObject. The holder also implements
 * ISerializable and IObjectReference, so it can be written and resolved like any other object.
 */
namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
    using global::System;
    using global::System.Reflection;

    /// <summary>
    /// Stands in the stream for <see cref="DBNull"/> and <see cref="Type"/> as the runtime's
    /// System.UnitySerializationHolder; reading it gives back DBNull.Value or the Type.
    /// </summary>
    [Serializable]
    internal sealed class UnitySerializationHolder : ISerializable, IObjectReference
    {
        /// <summary>
        /// Codes stored under UnityType: NullUnity for DBNull, RuntimeTypeUnity for a Type.
        /// </summary>
        private const int NullUnity = 2;
        private const int RuntimeTypeUnity = 4;
        private string data;
        private int unityType;
        private string assemblyName;

        private UnitySerializationHolder()
        {
        }

        internal UnitySerializationHolder(SerializationInfo info, StreamingContext context)
        {
            // All three entries are required; GetValue throws SerializationException when one is
            // missing.
            data = info.GetString("Data");
            unityType = info.GetInt32("UnityType");
            assemblyName = info.GetString("AssemblyName");
        }

        internal static void GetUnitySerializationInfo(DBNull value, SerializationInfo info)
        {
            GetUnitySerializationInfo(info, "DBNull", NullUnity, typeof(DBNull).Assembly.FullName);
        }

        internal static void GetUnitySerializationInfo(Type type, SerializationInfo info)
        {
            // A Type is recorded by its full name and its assembly's full name, which is what
            // GetRealObject loads it from.
            GetUnitySerializationInfo(info, type.FullName, RuntimeTypeUnity, type.Assembly.FullName);
        }

        private static void GetUnitySerializationInfo(SerializationInfo info, string data, int unityType, string assemblyName)
        {
            // The stream names the holder type, not DBNull or Type, for these values.
            info.SetType(typeof(UnitySerializationHolder));
            // The fixed order of entries gives every such value the same class shape, so later
            // ones can share class metadata.
            info.AddValue("Data", data, typeof(string));
            info.AddValue("UnityType", unityType);
            info.AddValue("AssemblyName", assemblyName, typeof(string));
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            GetUnitySerializationInfo(info, data, unityType, assemblyName);
        }

        public object GetRealObject(StreamingContext context)
        {
            // Only NullUnity yields DBNull; any other code is treated as a type name to load.
            if (unityType == NullUnity)
                return DBNull.Value;
            // GetType with false returns null instead of throwing, so a missing type is reported
            // through TypeNotFound.
            Type type = Assembly.Load(assemblyName).GetType(data, false);
            if (type == null)
                SerializationException.ThrowFormatted(AssemblyResources.TypeNotFound, data);
            return type;
        }
    }

    public partial class DBNullSerializationSurrogate
    {
        /// <inheritdoc/>
        object ISerializationSurrogate.SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // obj is ignored; the returned object replaces it.
            return new UnitySerializationHolder(info, context).GetRealObject(context);
        }
    }

    public partial class TypeSerializationSurrogate
    {
        /// <inheritdoc/>
        object ISerializationSurrogate.SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            return new UnitySerializationHolder(info, context).GetRealObject(context);
        }
    }
}
