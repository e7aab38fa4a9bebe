namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using global::System.Security.Permissions;

    /// <summary>
    /// Serialization surrogate for <see cref="Dictionary{TKey,TValue}"/>.
    /// </summary>
    /// <typeparam name="TKey">Key type</typeparam>
    /// <typeparam name="TValue">Value type</typeparam>
    public class DictionarySerializationSurrogate<TKey, TValue> : IDeserializationCallback, ISerializationSurrogate 
    {
        static DictionarySerializationSurrogate()
        {
            // Generic.EqualityComparer is not marked serializable
            // but we can serialize it because it doesn't actually
            // have any members. Add a resolve handler to handle this,
            // and a blanket permission handler to permit
            // serialization of it.

            FormatterServices.RegisterSerializableTypes(new Type[] { 
                typeof(EqualityComparer<>),
                typeof(KeyValuePair<,>)
            });
            FormatterServices.ResolveTypeIsSerializable += new ResolveTypeIsSerializableEventHandler(FormatterServices_ResolveTypeIsSerializable);
        }

        static void FormatterServices_ResolveTypeIsSerializable(object sender, ResolveTypeIsSerializableEventArgs e)
        {
            // an open definition derives from a constructed EqualityComparer<T>, never from the open EqualityComparer<>
            Type baseType = e.Type.IsGenericType ? e.Type.GetGenericTypeDefinition().BaseType : null;
            if (baseType != null && baseType.IsGenericType)
                e.Result = (baseType.GetGenericTypeDefinition() == typeof(EqualityComparer<>));
        }

        /// <inheritdoc/>
        void ISerializationSurrogate.GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            Dictionary<TKey, TValue> dict = (Dictionary<TKey, TValue>)obj;

            // the KeyCollection, ValueCollection, and Enumerator
            // classes all need a reference back to the same object of this type.
            // using a surrogate prevents do that. Instead, we can use reflection
            // to set the private fields because all the related classes also support serialization.

            // note if the IEqualityComparer does not support serialization
            // an exception will be thrown and serialization will fail.

            Type myType = typeof(Dictionary<TKey, TValue>);
            
            FieldInfo version = myType.GetField("version", BindingFlags.NonPublic | BindingFlags.Instance) ?? myType.GetField("_version", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo buckets = myType.GetField("buckets", BindingFlags.NonPublic | BindingFlags.Instance) ?? myType.GetField("_buckets", BindingFlags.NonPublic | BindingFlags.Instance);

            info.AddValue("Version", (int)version.GetValue(obj));
            int[] bucketArray = (int[])buckets.GetValue(obj);
            info.AddValue("HashSize", bucketArray == null ? 0 : bucketArray.Length);

            info.AddValue("Comparer", dict.Comparer);

            KeyValuePair<TKey, TValue>[] pairs = new KeyValuePair<TKey, TValue>[dict.Count];
            int i = 0;
            foreach (KeyValuePair<TKey, TValue> pair in dict)
                pairs[i++] = pair;

            info.AddValue("KeyValuePairs", pairs);
        }

        /// <inheritdoc/>
        object ISerializationSurrogate.SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            return obj; // don't care, obj is passed to OnDeserialization where we need it
        }

        /// <inheritdoc/>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            DeserializationCallbackContext context = (DeserializationCallbackContext)sender;
            Dictionary<TKey, TValue> dict = (Dictionary<TKey, TValue>)context.Object;

            Type myType = typeof(Dictionary<TKey, TValue>);
            
            // comparer has to be set separately, because
            // when it is passed to the constructor
            // and its null, it becomes the "default" comparer.

            FieldInfo _comparer = myType.GetField("comparer", BindingFlags.Instance | BindingFlags.NonPublic) ?? myType.GetField("_comparer", BindingFlags.Instance | BindingFlags.NonPublic);
            _comparer.SetValue(context.Object,
                context.SerializationInfo.GetValue("Comparer", typeof(IEqualityComparer<TKey>)));

            KeyValuePair<TKey, TValue>[] pairs = (KeyValuePair<TKey, TValue>[])
                context.SerializationInfo.GetValue("KeyValuePairs", typeof(KeyValuePair<TKey, TValue>[]));

            for(int i=0; i<pairs.Length; i++)
            {
                dict.Add(pairs[i].Key, pairs[i].Value);
            }
        }
    }
}
