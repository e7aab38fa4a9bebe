/*
 * Saves and rebuilds NameObjectCollectionBase instances, including NameValueCollection, by reading
 * and writing the base class's private members through reflection. The static constructor looks up
 * those fields, two base constructors and BaseAdd once, and registers a construction handler.
 * GetObjectData writes the comparer setup, parallel key and value arrays, the count, the version
 * and the read-only flag. SetObjectData returns the object untouched. OnDeserialization later
 * reads the stored values, re-runs a base constructor on the existing object and re-adds each
 * pair. Entries are written and read under fixed names, so both sides must use the same names.
 */
namespace TalraZo.System.Runtime.Serialization.Surrogates.Binary
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Specialized;
    using global::System.Globalization;
    using global::System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using global::System.Security.Permissions;

    /// <summary>
    /// Serialization surrogate for <see cref="NameValueCollection"/>
    /// and all variants of <see cref="NameObjectCollectionBase"/>
    /// </summary>
    public class NameObjectCollectionBaseSerializationSurogate : IDeserializationCallback, ISerializationSurrogate
    {
        /// <summary>
        /// Private instance members only. The lookups below depend on these exact private names,
        /// and a name that does not match yields null.
        /// </summary>
        private const BindingFlags _flags = BindingFlags.NonPublic | BindingFlags.Instance;
        private static MethodInfo _baseAdd;
        private static FieldInfo _entriesArray;
        private static FieldInfo _key;
        private static FieldInfo _val;
        private static FieldInfo _version;
        private static FieldInfo _readOnly;
        private static FieldInfo _keyComparer;
        private static FieldInfo _defaultComparer;
        private static ConstructorInfo _keyComparerConstructor;
        private static ConstructorInfo _hashProviderConstructor;

        static NameObjectCollectionBaseSerializationSurogate()
        {
            // On first use, use reflection
            // to create some MethodInfos, FieldInfos

            NameValueCollection dummyDictionary = new NameValueCollection();
            // The single entry ensures the private entries list holds an element, whose runtime
            // type supplies the Key and Value fields.
            dummyDictionary.Add("K1", "V1");

            Type baseType = typeof(NameObjectCollectionBase);

            _baseAdd = baseType.GetMethod("BaseAdd", _flags);
            _entriesArray = baseType.GetField("_entriesArray", _flags);
            _version = baseType.GetField("_version", _flags);
            _readOnly = baseType.GetField("_readOnly", _flags);
            _keyComparer = baseType.GetField("_keyComparer", _flags);

            // Static is added so the lookup finds defaultComparer whether it is declared static or
            // per instance.
            _defaultComparer = baseType.GetField("defaultComparer", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            // Looks up two constructors: one taking an IEqualityComparer, and one taking a hash
            // code provider and comparer pair. OnDeserialization invokes one of them on the object
            // that already exists.
            _keyComparerConstructor = baseType.GetConstructor(_flags, null, new Type[] { typeof(IEqualityComparer) }, null);
            _hashProviderConstructor = baseType.GetConstructor(_flags, null, new Type[] { typeof(IHashCodeProvider), typeof(IComparer) }, null);

            ArrayList entriesArray = (ArrayList)_entriesArray.GetValue(dummyDictionary);
            if (entriesArray.Count > 0)
            {
                // The entry type is private, so it is read from a live element rather than named.
                Type entryType = entriesArray[0].GetType();

                _key = entryType.GetField("Key", _flags);
                _val = entryType.GetField("Value", _flags);
            }

            FormatterServices.ResolveObjectConstruction += new ResolveObjectConstructionEventHandler(FormatterServices_ResolveObjectConstruction);
        }

        /// <summary>
        /// Answers only TextInfo and CompareInfo requests, both from the invariant culture, and
        /// leaves Result unchanged for all other types.
        /// </summary>
        private static void FormatterServices_ResolveObjectConstruction(object sender, ResolveObjectConstructionEventArgs e)
        {
            if (e.Type == typeof(TextInfo))
            {
                e.Result = CultureInfo.InvariantCulture.TextInfo;
            }
            else if (e.Type == typeof(CompareInfo))
            {
                e.Result = CultureInfo.InvariantCulture.CompareInfo;
            }
        }

        /// <inheritdoc/>
        void ISerializationSurrogate.GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            NameObjectCollectionBase col = (NameObjectCollectionBase)obj;

            object keyComparer = _keyComparer.GetValue(col);
            // Compares by reference with the collection's default comparer. On a match, invariant
            // case-insensitive hash provider and comparer objects are written instead, so the
            // reader rebuilds through the two-argument constructor.
            if (keyComparer == _defaultComparer.GetValue(col))
            {
                // If the user didn't specify a comparer, save a
                // case insensitive hash provider and comparer instead
                info.AddValue("HashProvider", new CaseInsensitiveHashCodeProvider(CultureInfo.InvariantCulture), typeof(IHashCodeProvider));
                info.AddValue("Comparer", new CaseInsensitiveComparer(CultureInfo.InvariantCulture), typeof(IComparer));
            }
            else if (keyComparer == null)
            {
                // A null comparer is recorded as null under both names.
                info.AddValue("HashProvider", null, typeof(IHashCodeProvider));
                info.AddValue("Comparer", null, typeof(IComparer));
            }
            else
            {
                // Any other comparer is written as KeyComparer, and the reader then uses the
                // single-argument constructor.
                info.AddValue("KeyComparer", keyComparer, typeof(IEqualityComparer));
            }

            // Relies on the private list holding at least Count entries, which are read in list
            // order.
            ArrayList entriesArray = (ArrayList)_entriesArray.GetValue(col);

            string[] keyArray = new string[col.Count];
            object[] valueArray = new object[col.Count];

            for (int i = 0; i < col.Count; i++)
            {
                keyArray[i] = (string)_key.GetValue(entriesArray[i]);
                valueArray[i] = _val.GetValue(entriesArray[i]);
            }

            // The reader matches entries by name, so the order in which they are written here does
            // not matter.
            info.AddValue("Count", col.Count);
            info.AddValue("Keys", keyArray);
            info.AddValue("Values", valueArray);
            info.AddValue("Version", _version.GetValue(col), typeof(int));
            info.AddValue("ReadOnly", _readOnly.GetValue(col), typeof(bool));
        }

        /// <inheritdoc/>
        object ISerializationSurrogate.SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // Returned unchanged; the contents are restored in OnDeserialization from the stored
            // SerializationInfo.
            return obj;
        }

        /// <inheritdoc/>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            // The sender pairs the object created during deserialization with its
            // SerializationInfo.
            DeserializationCallbackContext context = (DeserializationCallbackContext)sender;
            NameObjectCollectionBase obj = (NameObjectCollectionBase)context.Object;
            SerializationInfo st = context.SerializationInfo;

            // Defaults for missing entries: count 0 adds nothing, read-only stays false, and the
            // version is left alone unless an entry named Version was read.
            int count = 0;
            bool isReadOnly = false;
            bool versionSeen = false;
            int version = 0;
            IHashCodeProvider hcp = null;
            IComparer comparer = null;
            IEqualityComparer keyComparer = null;
            string[] keyArray = null;
            object[] valueArray = null;

            // Get serialized values
            SerializationInfoEnumerator e = st.GetEnumerator();
            // Unknown names are skipped.
            while (e.MoveNext())
            {
                switch (e.Name)
                {
                    case "Count":       count = st.GetInt32("Count"); break;
                    case "Keys":        keyArray = (string[])st.GetValue("Keys", typeof(string[])); break;
                    case "Values":      valueArray = (object[])st.GetValue("Values", typeof(object[])); break;
                    case "ReadOnly":    isReadOnly = st.GetBoolean("ReadOnly"); break;
                    case "HashProvider":hcp = (IHashCodeProvider)st.GetValue("HashProvider", typeof(IHashCodeProvider)); break;
                    case "Comparer":    comparer = (IComparer)st.GetValue("Comparer", typeof(IComparer)); break;
                    case "KeyComparer": keyComparer = (IEqualityComparer)st.GetValue("KeyComparer", typeof(IEqualityComparer)); break;
                    case "Version":     versionSeen = true; version = st.GetInt32("Version"); break;
                    default: break;
                }
            }

            // Set members
            if (keyComparer == null)
            {
                // no key comparer serialized, so both the hash provider
                // and the comparer are required
                if (comparer == null || hcp == null)
                    throw new SerializationException();
            }

            // The base constructor sets the key comparer and gives the collection an empty table that uses it
            if (keyComparer == null)
                _hashProviderConstructor.Invoke(obj, new object[] { hcp, comparer });
            else
                _keyComparerConstructor.Invoke(obj, new object[] { keyComparer });

            // Keys and Values are both required. A missing one throws SerializationException here,
            // after the constructor has already run.
            if (keyArray == null || valueArray == null)
                throw new SerializationException();

            // Each pair goes through BaseAdd into the table the constructor built. A count larger
            // than either array throws IndexOutOfRangeException.
            for (int i = 0; i < count; i++)
            {
                _baseAdd.Invoke(obj, new object[] { keyArray[i], valueArray[i] });
            }
            // Applied after the adds, so BaseAdd runs on a writable collection.
            _readOnly.SetValue(obj, isReadOnly);

            // Written after the adds, so the stored version is the value that remains.
            if (versionSeen)
                _version.SetValue(obj, version);
        }
    }
}
