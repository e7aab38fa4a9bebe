/*
 * Serializes DBNull values by handing each one to UnitySerializationHolder, which fills the
 * SerializationInfo.
 */
namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
    using global::System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using global::System.Security.Permissions;

    /// <summary>
    /// Serialization surrogate for <see cref="DBNull"/>
    /// </summary>
    public partial class DBNullSerializationSurrogate : ISerializationSurrogate
    {
        /// <inheritdoc/>
        void ISerializationSurrogate.GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // info is rejected first if null. An obj that is not a DBNull then fails the cast with
            // InvalidCastException.
            if (info == null)
                throw new ArgumentNullException("info");
            UnitySerializationHolder.GetUnitySerializationInfo(((DBNull)obj), info);
        }
    }
}
