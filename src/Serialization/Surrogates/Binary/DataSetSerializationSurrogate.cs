/*
 * Bridges this library's serialization types and the platform's for DataSet and DataTable. Writing
 * asks the object's platform ISerializable.GetObjectData to fill a platform SerializationInfo,
 * then copies every entry, with its type, into this library's info. Reading copies the entries
 * back and runs the platform serialization constructor on the existing instance. Plain
 * SerializationInfo and StreamingContext here are this library's types; the Runtime aliases are
 * the platform's.
 */
namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
    using global::System;
    using global::System.Data;
    using global::System.Reflection;
    using RuntimeSerializationInfo = global::System.Runtime.Serialization.SerializationInfo;
    using RuntimeStreamingContext = global::System.Runtime.Serialization.StreamingContext;
    using RuntimeStreamingContextStates = global::System.Runtime.Serialization.StreamingContextStates;

    /// <summary>
    /// Serialization surrogate for <see cref="DataSet"/>: writes what the DataSet's own
    /// serialization writes, so that its checks are satisfied, and rebuilds the DataSet
    /// through its serialization constructor.
    /// </summary>
    public class DataSetSerializationSurrogate : ISerializationSurrogate
    {
        /// <inheritdoc/>
        void ISerializationSurrogate.GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // The platform info is built for the object's runtime type and needs a converter.
            RuntimeSerializationInfo runtimeInfo = new RuntimeSerializationInfo(obj.GetType(), new global::System.Runtime.Serialization.FormatterConverter());
            ((global::System.Runtime.Serialization.ISerializable)obj).GetObjectData(runtimeInfo, ToRuntimeContext(context));
            // Copies name, value and declared type in the platform's order.
            foreach (global::System.Runtime.Serialization.SerializationEntry entry in runtimeInfo)
                info.AddValue(entry.Name, entry.Value, entry.ObjectType);
        }

        /// <inheritdoc/>
        object ISerializationSurrogate.SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // obj must already be an instance of the target type, since its type picks the
            // constructor.
            RuntimeSerializationInfo runtimeInfo = new RuntimeSerializationInfo(obj.GetType(), new global::System.Runtime.Serialization.FormatterConverter());
            SerializationInfoEnumerator e = info.GetEnumerator();
            while (e.MoveNext())
                runtimeInfo.AddValue(e.Name, e.Value, e.ObjectType);
            // Finds the public or non-public instance constructor that takes the platform info and
            // context.
            ConstructorInfo constructor = obj.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new Type[] { typeof(RuntimeSerializationInfo), typeof(RuntimeStreamingContext) }, null);
            // Invoking with a target runs the constructor on obj itself rather than creating a new
            // object, which is why obj is returned.
            constructor.Invoke(obj, new object[] { runtimeInfo, ToRuntimeContext(context) });
            return obj;
        }

        private static RuntimeStreamingContext ToRuntimeContext(StreamingContext context)
        {
            // The cast keeps the numeric flags, which match the platform's values flag for flag;
            // the context object passes through as is.
            return new RuntimeStreamingContext((RuntimeStreamingContextStates)context.State, context.Context);
        }
    }

    /// <summary>
    /// Serialization surrogate for <see cref="DataTable"/>, in the same way as the DataSet's.
    /// </summary>
    public class DataTableSerializationSurrogate : DataSetSerializationSurrogate
    {
    }
}
