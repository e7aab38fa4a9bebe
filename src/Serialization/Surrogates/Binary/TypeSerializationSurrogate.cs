/*
 * Serializes Type objects by handing each one to UnitySerializationHolder, which writes its data
 * into the SerializationInfo.
 */
namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
    using global::System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using global::System.Security.Permissions;

    /// <summary>
    /// Serialization surrogate for <see cref="global::System.Type"/>
    /// </summary>
    public partial class TypeSerializationSurrogate : ISerializationSurrogate
    {
        /// <remarks>
        /// Documentation copied from parent interface.
        /// <inheritdoc/>
        /// </remarks>
        void ISerializationSurrogate.GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // info is rejected first if null. An obj that is not a Type then fails the cast with
            // InvalidCastException.
            if (info == null)
                throw new ArgumentNullException("info");

            UnitySerializationHolder.GetUnitySerializationInfo(((Type)obj), info);
        }
    }
}
