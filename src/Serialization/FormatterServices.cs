/*
 * Keeps process-wide static tables that a formatter consults while writing and reading objects:
 * types accepted as serializable besides those flagged Serializable, field names to skip per type,
 * and redirects that map type and assembly names found in a stream to local types and back. The
 * static constructor fills these tables before any other member runs, and the public Register
 * methods add to them later. GetSerializableMembers builds and caches the ordered field list of a
 * type, GetObjectData reads those fields into an array, and PopulateObjectMembers writes such an
 * array into an object made by GetUninitializedObject. Events let outside code vouch for a type,
 * supply an instance of a type that has no parameterless constructor, or chain a remoting
 * surrogate selector.
 */
using System;
using System.Configuration.Assemblies;
using System.ComponentModel;
using TalraZo.System.Runtime.Serialization.Formatters;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using Binder = System.Reflection.Binder;
using Stream = System.IO.Stream;
using StringReader = System.IO.StringReader;
using StringWriter = System.IO.StringWriter;
using TextReader = System.IO.TextReader;
using TextWriter = System.IO.TextWriter;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Runtime.Remoting;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Resources;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Metadata;
using System.Runtime.Remoting.Messaging;
using System.Text;
using TypeInfo = System.Reflection.TypeInfo;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Policy;
using System.Runtime.InteropServices;

namespace TalraZo.System.Runtime.Serialization {
    using System = global::System;

    /// <summary>
    /// Static-only helper: the private constructor throws, so no instance exists, and every table
    /// below is shared by all callers in the process.
    /// </summary>
    public sealed class FormatterServices {
        /// <summary>
        /// Covers public and non-public instance members, the set a formatter needs to reach every
        /// field of an object.
        /// </summary>
        internal const BindingFlags AllInstanceBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Assembly part used to build and match runtime redirect keys; a parsed key whose assembly
        /// part equals this text exactly gets the simple flag, and GetFormattedType then writes the
        /// full name of the assembly that holds Object instead of this short text.
        /// </summary>
        private static String runtimeAssemblyName = "mscorlib";
        private static Type objectType = typeof(Object);
        /// <summary>
        /// Maps a stream-side type key to the local type to load. RegisterTypeBindingRedirect
        /// always writes this map and reverseTypeRedirects together, so a redirected type is read
        /// and written under the same name.
        /// </summary>
        private static TypeBindingRedirects typeRedirects = new TypeBindingRedirects();
        private static ReverseTypeBindings reverseTypeRedirects = new ReverseTypeBindings();
        /// <summary>
        /// Forward and reverse assembly-name redirects. StringDictionary returns null for a missing
        /// key and compares keys case-insensitively, and the Try methods below treat null as "no
        /// redirect".
        /// </summary>
        private static StringDictionary assemblyRedirects = new StringDictionary();
        private static StringDictionary reverseAssemblyRedirects = new StringDictionary();
        /// <summary>
        /// Per-type sets of field names left out of serialization, keyed by the generic definition
        /// when the type is generic; reads and writes take a lock on this map.
        /// </summary>
        private static NonSerializedMemberMap nonSerializedMembers = new NonSerializedMemberMap();
        /// <summary>
        /// Binder handed to FieldInfo.SetValue when PopulateObjectMembers writes field values.
        /// </summary>
        private static Binder defaultBinder = Type.DefaultBinder;
        /// <summary>
        /// Caches the member array per type and streaming context, starting with room for 16
        /// entries. Callers get the cached array itself, so changing a returned array changes what
        /// every later caller gets for that key.
        /// </summary>
        private static MemberInfoCache memberInfoCache = new MemberInfoCache(16);
        /// <summary>
        /// Types accepted by CheckSerializable even without the Serializable flag; only the keys
        /// are used and every value is null. Generic types are stored as open definitions, the form
        /// the checks look up.
        /// </summary>
        private static SerializableTypeRegistry serializableTypes = new SerializableTypeRegistry();
        /// <summary>
        /// Shared empty arrays used to find and invoke a parameterless constructor without
        /// allocating each time.
        /// </summary>
        internal static readonly Type[] EmptyTypes = new Type[0];
        internal static readonly Object[] EmptyObjects = new Object[0];

        /// <summary>
        /// Key for type redirects. Equality compares assembly name, type name and the simple flag;
        /// the hash comes from the combined "type, assembly" text, so keys with equal parts always
        /// hash alike.
        /// </summary>
        private sealed class TypeBindingKey {
            private string _typeName;
            private string _assemblyName;
            private string _name;
            private bool _isSimpleAssembly;

            /// <summary>
            /// Parses an assembly-qualified name. For example "Ns.T, Lib" gives type "Ns.T",
            /// assembly "Lib" and name "Ns.T, Lib"; the simple flag is true only when the whole
            /// assembly part equals runtimeAssemblyName, so a name carrying version or culture
            /// parts after it gets false.
            /// </summary>
            internal TypeBindingKey(string assemblyQualifiedName) {
                SplitAssemblyQualifiedName(assemblyQualifiedName, out _typeName, out _assemblyName);
                _name = _typeName + ", " + _assemblyName;
                _isSimpleAssembly = _assemblyName.Equals(FormatterServices.runtimeAssemblyName);
            }

            /// <summary>
            /// The simple flag keeps its default of false, so this key equals only entries whose
            /// flag is also false.
            /// </summary>
            internal TypeBindingKey(string assemblyName, string typeName) {
                _assemblyName = assemblyName;
                _typeName = typeName;
                _name = typeName + ", " + assemblyName;
            }

            /// <summary>
            /// Lets the caller set the simple flag; TryGetRuntimeTypeRedirect passes true to match
            /// keys made from names in the runtime assembly.
            /// </summary>
            internal TypeBindingKey(string assemblyName, string typeName, bool isSimpleAssembly) {
                _assemblyName = assemblyName;
                _typeName = typeName;
                _isSimpleAssembly = isSimpleAssembly;
                _name = typeName + ", " + assemblyName;
            }

            /// <summary>
            /// Splits at every comma: the first piece is the type name and the rest are rejoined
            /// with ", ". For "A.B, Lib, Culture=neutral" this gives type "A.B" and assembly "Lib,
            /// Culture=neutral".
            /// </summary>
            internal static void SplitAssemblyQualifiedName(string fullName, out string typeName, out string assemblyName) {
                string[] parts = fullName.Split(',');
                for (int i = 0; i < parts.Length; ++i) {
                    // Trimming makes "A.B,Lib" and "A.B , Lib" produce the same key.
                    parts[i] = parts[i].Trim();
                }

                typeName = parts[0];
                assemblyName = string.Join(", ", parts, 1, parts.Length - 1);
            }

            /// <summary>
            /// The simple flag takes part in equality, so two keys with the same text but different
            /// flags are different dictionary entries.
            /// </summary>
            public override bool Equals(Object obj) {
                TypeBindingKey other = obj as TypeBindingKey;
                return other != null && _assemblyName.Equals(other._assemblyName) && _typeName.Equals(other._typeName) && _isSimpleAssembly == other._isSimpleAssembly;
            }

            /// <summary>
            /// Uses the combined text, which is built from the same two parts that Equals compares.
            /// </summary>
            public override int GetHashCode() {
                return _name.GetHashCode();
            }

            public string AssemblyName {
                get { return _assemblyName; }
            }
            public string TypeName {
                get { return _typeName; }
            }
            public bool IsSimpleAssembly {
                get { return _isSimpleAssembly; }
            }
        }

        /// <summary>
        /// Named dictionary type for the member cache; the capacity is passed straight to the base
        /// dictionary.
        /// </summary>
        private sealed class MemberInfoCache : Dictionary<TypeContextKey, MemberInfo[]> {
            public MemberInfoCache(int capacity) : base(capacity) {
            }
        }

        /// <summary>
        /// Named dictionary types give each static table a distinct type; they add no behaviour of
        /// their own.
        /// </summary>
        private sealed class SerializableTypeRegistry : Dictionary<Type, Object> {
        }

        private sealed class TypeBindingRedirects : Dictionary<TypeBindingKey, Type> {
        }

        private sealed class ReverseTypeBindings : Dictionary<Type, TypeBindingKey> {
        }

        /// <summary>
        /// Each value table holds a field name as both key and value, so Contains looks up by name.
        /// </summary>
        private sealed class NonSerializedMemberMap : Dictionary<Type, Hashtable> {
        }
                
        /// <summary>
        /// Handlers run one at a time in subscription order; the first one to set a positive Result
        /// decides and the rest are not called.
        /// </summary>
        public static event ResolveTypeIsSerializableEventHandler ResolveTypeIsSerializable;
        public static event ResolveObjectConstructionEventHandler ResolveObjectConstruction;
        public static event ChainRemotingSurrogateSelectorEventHandler ChainRemotingSurrogateSelector;

        /// <summary>
        /// Copying the delegate to a local keeps the null check and the call on the same list even
        /// if a handler unsubscribes in between; the sender passed is null because the class is
        /// static.
        /// </summary>
        internal static void OnChainRemotingSurrogateSelector(ISurrogateSelector selector, StreamingContext context) {
            var handler = ChainRemotingSurrogateSelector;
            handler?.Invoke(null, new ChainRemotingSurrogateSelectorEventArgs(selector, context));
        }

        /// <summary>
        /// Throwing here means even reflection cannot make a usable instance.
        /// </summary>
        private FormatterServices() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs once before the first use of any member, so every check and lookup sees these
        /// built-in registrations. Nested framework types are looked up by name with throwOnError
        /// false, so a type the running framework lacks comes back as null rather than throwing.
        /// </summary>
        static FormatterServices() {
            // These open definitions are registered again further down; RegisterSerializableType
            // skips a type already present, so the repeats are harmless.
            RegisterSerializableTypes(typeof(Collection<>), typeof(List<>), typeof(Queue<>), typeof(SortedList<,>));

            // Synchronization root fields are per-instance lock objects and are excluded from the
            // collection types below.
            RegisterNonSerializedMembers(typeof(ArrayList), "_syncRoot");
            // Nested type reached by name in the assembly that holds String, since it is not
            // public.
            RegisterNonSerializedMembers(typeof(string).Assembly.GetType("System.Collections.ArrayList+ArrayListEnumeratorSimple", false), "isArrayList");
            RegisterNonSerializedMembers(typeof(BitArray), "_syncRoot");
            RegisterNonSerializedMembers(typeof(List<>), "_syncRoot");
            RegisterNonSerializedMembers(typeof(Collection<>), "_syncRoot");
            RegisterNonSerializedMembers(typeof(System.Collections.ObjectModel.ReadOnlyCollection<>), "_syncRoot");
            RegisterNonSerializedMembers(typeof(Queue), "_syncRoot");
            RegisterNonSerializedMembers(typeof(SortedList), "_syncRoot");
            RegisterNonSerializedMembers(typeof(Stack), "_syncRoot");

            // Exclusions are matched by exact field name, so a name that does not exist on the
            // running framework simply never matches.
            RegisterNonSerializedMembers(typeof(CultureInfo),
                "m_cultureTableRecord",
                "m_isInherited",
                "m_isSafeCrossDomain",
                "m_createdDomainID",
                "m_consoleFallbackCulture",
                "m_nonSortName",
                "m_sortName"
            );

            RegisterNonSerializedMembers(typeof(DateTimeFormatInfo),
                "m_cultureTableRecord",
                "m_langName",
                "m_compareInfo",
                "allYearMonthPatterns"
            );

            RegisterNonSerializedMembers(typeof(RegionInfo), "m_cultureTableRecord");
            RegisterNonSerializedMembers(typeof(StringInfo), "m_indexes");

            RegisterNonSerializedMembers(typeof(TextElementEnumerator), "strLen", "currTextElementLen");
            RegisterNonSerializedMembers(typeof(TextInfo), "m_textInfoID");
            RegisterNonSerializedMembers(typeof(Stream), "_readDelegate");
            RegisterNonSerializedMembers(typeof(ResourceSet), "Reader");
            // Excludes the private-key fields of the key parameter structs, so only the public
            // parts are written by this formatter.
            RegisterNonSerializedMembers(typeof(DSAParameters), "X");
            RegisterNonSerializedMembers(typeof(RSAParameters), "P", "Q", "DP", "DQ", "InverseQ", "D");
            // The internal character storage fields of String are skipped, leaving any string
            // content to be handled elsewhere by the formatter.
            RegisterNonSerializedMembers(typeof(String), "m_arrayLength", "m_stringLength", "m_firstChar");
            RegisterNonSerializedMembers(typeof(Queue<>), "_syncRoot");
            RegisterNonSerializedMembers(typeof(SortedList<,>), "_syncRoot");
            RegisterNonSerializedMembers(typeof(Stack<>), "_syncRoot");
            RegisterNonSerializedMembers(typeof(ListDictionary), "_syncRoot");
            // BindingList keeps event handlers and cached property data in these fields; they are
            // left out of its written state.
            RegisterNonSerializedMembers(typeof(BindingList<>), new string[] { "itemTypeProperties", "propertyChangedEventHandler", "onAddingNew", "onListChanged", "lastChangeIndex" });
            RegisterNonSerializedMembers(typeof(System.Net.IPAddress), "m_ToString");


            // Registers framework types so CheckSerializable accepts them without asking the
            // ResolveTypeIsSerializable handlers.
            RegisterSerializableType(typeof(Array));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Array+ArrayEnumerator", false));
            RegisterSerializableType(typeof(ArraySegment<>));
            RegisterSerializableType(typeof(Attribute));
            RegisterSerializableType(typeof(AttributeTargets));
            RegisterSerializableType(typeof(AttributeUsageAttribute));
            RegisterSerializableType(typeof(Boolean));
            RegisterSerializableType(typeof(Byte));
            RegisterSerializableType(typeof(Char));
            RegisterSerializableType(typeof(CharEnumerator));
            RegisterSerializableType(typeof(CLSCompliantAttribute));

            RegisterSerializableType(typeof(ArrayList));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.ArrayList+ArrayListEnumeratorSimple", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.ArrayList+IListWrapper", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.ArrayList+IListWrapper+IListWrapperEnumWrapper", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.ArrayList+SyncArrayList", false));
            RegisterSerializableType(typeof(BitArray));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.BitArray+BitArrayEnumeratorSimple", false));
            RegisterSerializableType(typeof(CaseInsensitiveComparer));
            RegisterSerializableType(typeof(CaseInsensitiveHashCodeProvider));
            RegisterSerializableType(typeof(CollectionBase));
            RegisterSerializableType(typeof(DictionaryEntry));
            RegisterSerializableType(typeof(System.Collections.Generic.Comparer<>));
            RegisterSerializableType(typeof(System.Collections.Generic.EqualityComparer<>));
            RegisterSerializableType(typeof(System.Collections.Generic.KeyValuePair<,>));
            RegisterSerializableType(typeof(List<>));
            RegisterSerializableType(typeof(Queue<>));
            RegisterSerializableType(typeof(SortedList<,>));
            // Nested types of the generic SortedList are looked up in the assembly holding Uri,
            // named with the backtick arity as open definitions.
            RegisterSerializableType(typeof(System.Uri).Assembly.GetType("System.Collections.Generic.SortedList`2+Enumerator", false));
            RegisterSerializableType(typeof(System.Uri).Assembly.GetType("System.Collections.Generic.SortedList`2+KeyList", false));
            RegisterSerializableType(typeof(System.Uri).Assembly.GetType("System.Collections.Generic.SortedList`2+SortedListKeyEnumerator", false));
            RegisterSerializableType(typeof(System.Uri).Assembly.GetType("System.Collections.Generic.SortedList`2+SortedListValueEnumerator", false));
            RegisterSerializableType(typeof(System.Uri).Assembly.GetType("System.Collections.Generic.SortedList`2+ValueList", false));
            RegisterSerializableType(typeof(Stack<>));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.Hashtable+HashtableEnumerator", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.Hashtable+KeyCollection", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.Hashtable+ValueCollection", false));
            RegisterSerializableType(typeof(Collection<>));
            RegisterSerializableType(typeof(System.Collections.ObjectModel.KeyedCollection<,>));
            RegisterSerializableType(typeof(System.Collections.ObjectModel.ReadOnlyCollection<>));
            RegisterSerializableType(typeof(Queue));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.Queue+QueueEnumerator", false));
            RegisterSerializableType(typeof(SortedList));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.SortedList+KeyList", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.SortedList+SortedListEnumerator", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.SortedList+SyncSortedList", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.SortedList+ValueList", false));
            RegisterSerializableType(typeof(HybridDictionary));
            RegisterSerializableType(typeof(ListDictionary));
            RegisterSerializableType(typeof(System.Uri).Assembly.GetType("System.Collections.Specialized.ListDictionary+DictionaryNode", false));
            RegisterSerializableType(typeof(System.Uri).Assembly.GetType("System.Collections.Specialized.NameObjectCollectionBase+NameObjectKeysEnumerator", false));
            RegisterSerializableType(typeof(StringDictionary));
            RegisterSerializableType(typeof(Stack));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.Stack+StackEnumerator", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.Collections.Stack+SyncStack", false));
            RegisterSerializableType(typeof(BindingList<>));
            RegisterSerializableType(typeof(AssemblyHashAlgorithm));
            RegisterSerializableType(typeof(AssemblyVersionCompatibility));
            RegisterSerializableType(typeof(System.Data.MappingType));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlBinary));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlBoolean));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlByte));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlCompareOptions));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlDateTime));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlDecimal));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlDouble));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlGuid));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlInt16));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlInt32));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlInt64));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlMoney));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlSingle));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlString));
            RegisterSerializableType(typeof(System.Data.SqlTypes.SqlXml));
            RegisterSerializableType(typeof(DateTimeKind));
            RegisterSerializableType(typeof(DayOfWeek));
            RegisterSerializableType(typeof(Decimal));
            RegisterSerializableType(typeof(System.Diagnostics.ConditionalAttribute));
            RegisterSerializableType(typeof(System.Diagnostics.DebuggerHiddenAttribute));
            RegisterSerializableType(typeof(System.Diagnostics.DebuggerNonUserCodeAttribute));
            RegisterSerializableType(typeof(System.Diagnostics.DebuggerStepThroughAttribute));
            RegisterSerializableType(typeof(Double));
            RegisterSerializableType(typeof(Enum));
            RegisterSerializableType(typeof(EventArgs));
            RegisterSerializableType(typeof(FlagsAttribute));
            RegisterSerializableType(typeof(System.Globalization.Calendar));
            RegisterSerializableType(typeof(CalendarWeekRule));
            RegisterSerializableType(typeof(CompareInfo));
            RegisterSerializableType(typeof(CompareOptions));
            RegisterSerializableType(typeof(CultureInfo));
            RegisterSerializableType(typeof(CultureTypes));
            RegisterSerializableType(typeof(DateTimeFormatInfo));
            RegisterSerializableType(typeof(DateTimeStyles));
            RegisterSerializableType(typeof(DaylightTime));
            RegisterSerializableType(typeof(GregorianCalendar));
            RegisterSerializableType(typeof(GregorianCalendarTypes));
            RegisterSerializableType(typeof(JapaneseCalendar));
            RegisterSerializableType(typeof(KoreanCalendar));
            RegisterSerializableType(typeof(NumberFormatInfo));
            RegisterSerializableType(typeof(NumberStyles));
            RegisterSerializableType(typeof(RegionInfo));
            RegisterSerializableType(typeof(StringInfo));
            RegisterSerializableType(typeof(TaiwanCalendar));
            RegisterSerializableType(typeof(TextElementEnumerator));
            RegisterSerializableType(typeof(TextInfo));
            RegisterSerializableType(typeof(ThaiBuddhistCalendar));
            RegisterSerializableType(typeof(UnicodeCategory));
            RegisterSerializableType(typeof(Guid));
            RegisterSerializableType(typeof(Int16));
            RegisterSerializableType(typeof(Int32));
            RegisterSerializableType(typeof(Int64));
            RegisterSerializableType(typeof(System.IO.BinaryWriter));
            RegisterSerializableType(typeof(System.IO.FileAccess));
            RegisterSerializableType(typeof(System.IO.FileAttributes));
            RegisterSerializableType(typeof(System.IO.FileMode));
            RegisterSerializableType(typeof(System.IO.FileShare));
            RegisterSerializableType(typeof(System.IO.MemoryStream));
            RegisterSerializableType(typeof(System.IO.SeekOrigin));
            RegisterSerializableType(typeof(Stream));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.IO.Stream+NullStream", false));
            RegisterSerializableType(typeof(StreamReader));
            RegisterSerializableType(typeof(StreamWriter));
            RegisterSerializableType(typeof(StringReader));
            RegisterSerializableType(typeof(StringWriter));
            RegisterSerializableType(typeof(TextReader));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.IO.TextReader+NullTextReader", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.IO.TextReader+SyncTextReader", false));
            RegisterSerializableType(typeof(TextWriter));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.IO.TextWriter+NullTextWriter", false));
            RegisterSerializableType(typeof(string).Assembly.GetType("System.IO.TextWriter+SyncTextWriter", false));
            RegisterSerializableType(typeof(MarshalByRefObject));
            RegisterSerializableType(typeof(System.Net.EndPoint));
            RegisterSerializableType(typeof(System.Net.IPAddress));
            RegisterSerializableType(typeof(System.Net.IPEndPoint));
            // Registering the open definition covers every Nullable of any value type, because the
            // checks convert a closed generic type to its definition before the lookup.
            RegisterSerializableType(typeof(Nullable<>));
            RegisterSerializableType(typeof(object));
            RegisterSerializableType(typeof(ObsoleteAttribute));
            RegisterSerializableType(typeof(PlatformID));
            RegisterSerializableType(typeof(Random));
            RegisterSerializableType(typeof(System.Reflection.AssemblyNameFlags));
            RegisterSerializableType(typeof(System.Reflection.Binder));
            RegisterSerializableType(typeof(System.Reflection.BindingFlags));
            RegisterSerializableType(typeof(System.Reflection.CallingConventions));
            RegisterSerializableType(typeof(System.Reflection.ConstructorInfo));
            RegisterSerializableType(typeof(System.Reflection.DefaultMemberAttribute));
            RegisterSerializableType(typeof(System.Reflection.EventAttributes));
            RegisterSerializableType(typeof(System.Reflection.EventInfo));
            RegisterSerializableType(typeof(System.Reflection.FieldAttributes));
            RegisterSerializableType(typeof(System.Reflection.FieldInfo));
            RegisterSerializableType(typeof(System.Reflection.MemberInfo));
            RegisterSerializableType(typeof(System.Reflection.MemberTypes));
            RegisterSerializableType(typeof(System.Reflection.MethodAttributes));
            RegisterSerializableType(typeof(System.Reflection.MethodBase));
            RegisterSerializableType(typeof(System.Reflection.MethodImplAttributes));
            RegisterSerializableType(typeof(System.Reflection.MethodInfo));
            RegisterSerializableType(typeof(System.Reflection.ParameterAttributes));
            RegisterSerializableType(typeof(System.Reflection.ParameterInfo));
            RegisterSerializableType(typeof(System.Reflection.ParameterModifier));
            RegisterSerializableType(typeof(System.Reflection.PropertyAttributes));
            RegisterSerializableType(typeof(System.Reflection.PropertyInfo));
            RegisterSerializableType(typeof(System.Reflection.TypeAttributes));
            RegisterSerializableType(typeof(System.Resources.ResourceManager));
            RegisterSerializableType(typeof(System.Resources.ResourceSet));
            RegisterSerializableType(typeof(System.Runtime.CompilerServices.CustomConstantAttribute));
            RegisterSerializableType(typeof(System.Runtime.CompilerServices.DateTimeConstantAttribute));
            RegisterSerializableType(typeof(System.Runtime.CompilerServices.DecimalConstantAttribute));
            RegisterSerializableType(typeof(System.Runtime.CompilerServices.IndexerNameAttribute));
            RegisterSerializableType(typeof(System.Runtime.CompilerServices.MethodCodeType));
            RegisterSerializableType(typeof(System.Runtime.CompilerServices.MethodImplAttribute));
            RegisterSerializableType(typeof(System.Runtime.CompilerServices.MethodImplOptions));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.CallingConvention));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.CharSet));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.ClassInterfaceType));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.ComInterfaceType));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.CurrencyWrapper));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.DispatchWrapper));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.ErrorWrapper));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.GCHandleType));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.LayoutKind));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.TypeLibTypeFlags));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.UnknownWrapper));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.UnmanagedType));
            RegisterSerializableType(typeof(System.Runtime.InteropServices.VarEnum));
            RegisterSerializableType(typeof(SByte));
            RegisterSerializableType(typeof(System.Security.Cryptography.CipherMode));
            RegisterSerializableType(typeof(System.Security.Cryptography.CryptoStreamMode));
            RegisterSerializableType(typeof(System.Security.Cryptography.CspProviderFlags));
            RegisterSerializableType(typeof(System.Security.Cryptography.DSAParameters));
            RegisterSerializableType(typeof(System.Security.Cryptography.KeyNumber));
            RegisterSerializableType(typeof(System.Security.Cryptography.PaddingMode));
            RegisterSerializableType(typeof(System.Security.Cryptography.RSAParameters));
            RegisterSerializableType(typeof(System.Security.Permissions.SecurityAction));
            RegisterSerializableType(typeof(System.Security.Policy.Evidence));
            RegisterSerializableType(typeof(Single));
            RegisterSerializableType(typeof(string));
            RegisterSerializableType(typeof(StringComparer));
            RegisterSerializableType(typeof(StringComparison));
            // Guarded by a null check, so a framework without this nested enumerator just skips it
            // instead of passing null to the register method.
            Type szArrayEnumerator = typeof(string).Assembly.GetType("System.SZArrayHelper+SZGenericArrayEnumerator`1", false);
            if (szArrayEnumerator != null)
                RegisterSerializableType(szArrayEnumerator);
            RegisterSerializableType(typeof(System.Text.ASCIIEncoding));
            RegisterSerializableType(typeof(System.Text.Decoder));
            RegisterSerializableType(typeof(System.Text.Encoder));
            RegisterSerializableType(typeof(System.Text.Encoding));
            RegisterSerializableType(typeof(System.Text.RegularExpressions.Capture));
            RegisterSerializableType(typeof(System.Text.RegularExpressions.CaptureCollection));
            RegisterSerializableType(typeof(System.Text.RegularExpressions.Group));
            RegisterSerializableType(typeof(System.Text.RegularExpressions.GroupCollection));
            RegisterSerializableType(typeof(System.Text.RegularExpressions.Match));
            RegisterSerializableType(typeof(System.Text.RegularExpressions.MatchCollection));
            RegisterSerializableType(typeof(System.Text.UnicodeEncoding));
            RegisterSerializableType(typeof(System.Text.UTF7Encoding));
            RegisterSerializableType(typeof(System.Text.UTF8Encoding));
            RegisterSerializableType(typeof(System.Threading.ApartmentState));
            RegisterSerializableType(typeof(System.Threading.ThreadPriority));
            RegisterSerializableType(typeof(TimeSpan));
            RegisterSerializableType(typeof(TimeZone));
            RegisterSerializableType(typeof(Type));
            RegisterSerializableType(typeof(TypeCode));
            RegisterSerializableType(typeof(UInt16));
            RegisterSerializableType(typeof(UInt32));
            RegisterSerializableType(typeof(UInt64));
            RegisterSerializableType(typeof(UnhandledExceptionEventArgs));
            RegisterSerializableType(typeof(ValueType));
            RegisterSerializableType(typeof(Version));
            RegisterSerializableType(typeof(void));

            // Maps names in the runtime assembly to local types; the simple key lets
            // GetFormattedType and GetRuntimeType write these local types back under the runtime
            // names.
            RegisterRuntimeTypeBindingRedirect("System.Runtime.Remoting.Messaging.Header", typeof(TalraZo.System.Runtime.Remoting.Messaging.Header));
            RegisterRuntimeTypeBindingRedirect("System.Runtime.Serialization.SerializationException", typeof(SerializationException));
            RegisterRuntimeTypeBindingRedirect("System.UnitySerializationHolder", typeof(Surrogates.Binary.UnitySerializationHolder));
        }

        /// <summary>
        /// Passes for interfaces, types flagged Serializable, enums, registered types and types a
        /// resolver vouches for; anything else throws. For example a closed List of int without the
        /// flag becomes List&lt;&gt; and is found in the registry.
        /// </summary>
        internal static void CheckSerializable(
            Type type) {
            if ((type.IsInterface == false)
                && ((type.Attributes & TypeAttributes.Serializable) != TypeAttributes.Serializable)) {
                // The registry stores open definitions, so a closed generic type must be converted
                // before the lookup or it would never match.
                if (type.IsGenericType)
                    type = type.GetGenericTypeDefinition();
                if (type.IsEnum)
                    return;
                if (!serializableTypes.ContainsKey(type)
                    && (IsTypeSerializableByResolver(type) == false))
                    throw new SerializationException(
                        String.Format(CultureInfo.CurrentCulture, AssemblyResources.mh, type.FullName,
                        type.Assembly.FullName));
            }
        }
        /// <summary>
        /// Same rules as CheckSerializable, but a surrogate found by the selector also makes the
        /// type acceptable. The selector is asked with the closed type, before any conversion to
        /// the generic definition.
        /// </summary>
        internal static void CheckSerializableWithSurrogate(Type type, ISurrogateSelector selector, StreamingContext context) {
            if ((type.IsInterface == false)
                && ((type.Attributes & TypeAttributes.Serializable) != TypeAttributes.Serializable)) {
                if (selector != null) {
                    ISurrogateSelector foundSelector;
                    if (selector.GetSurrogate(type, context, out foundSelector) != null)
                        return;
                }
                if (type.IsEnum)
                    return;
                if (type.IsGenericType)
                    type = type.GetGenericTypeDefinition();
                if (!serializableTypes.ContainsKey(type)
                    && (IsTypeSerializableByResolver(type) == false))
                    throw new SerializationException(
                        String.Format(CultureInfo.CurrentCulture, AssemblyResources.mh, type.FullName,
                        type.Assembly.FullName));
            }
        }

        // The remoting types that the Low filter level refuses to deserialize.
        private static readonly Type[] advancedTypes = { typeof(Delegate), typeof(ObjRef), typeof(IEnvoyInfo), typeof(System.Runtime.Remoting.Lifetime.ISponsor) };

        /// <summary>
        /// Only the Low level filters; any other level returns without checking. A type assignable
        /// to any listed type throws, for example every delegate type, since each is assignable to
        /// Delegate.
        /// </summary>
        [CLSCompliant(false)]
        public static void CheckTypeSecurity(Type type, TypeFilterLevel securityLevel) {
            // IsAssignableFrom also matches subclasses and implementers, so a class implementing
            // one of the listed interfaces is refused too.
            if (securityLevel == TypeFilterLevel.Low)
                foreach (Type advancedType in advancedTypes)
                    if (advancedType.IsAssignableFrom(type))
                        throw new SecurityException(String.Format(CultureInfo.CurrentCulture, AssemblyResources.TypeSecurity, type.FullName, advancedType.FullName));
        }

        /// <summary>
        /// Reads each field of obj into the slot with the same index, so the result lines up with
        /// the member array and can be passed back to PopulateObjectMembers with it. A null entry
        /// throws ArgumentNullException naming its index.
        /// </summary>
        public static Object[] GetObjectData(Object obj, MemberInfo[] members) {
            if (obj == null)
                throw new ArgumentNullException("obj");
            if (members == null)
                throw new ArgumentNullException("members");
            int count = members.Length;
            Object[] data = new Object[count];
            for (int i = 0; i < count; i++) {
                MemberInfo member = members[i];
                if (member == null)
                    throw new ArgumentNullException(
                        String.Format(CultureInfo.InvariantCulture, AssemblyResources.me, i));
                // Non-field members are rejected through SerializationException.ThrowFormatted,
                // passing the index.
                if (member.MemberType != MemberTypes.Field)
                    SerializationException.ThrowFormatted(AssemblyResources.md, i);
                // An entry that is not a FieldInfo instance leaves null in its slot of the result.
                FieldInfo field = member as FieldInfo;
                if (field != null) {
                    data[i] =
                        field.GetValue(obj);
                }
            }
            return data;
        }
        /// <summary>
        /// Collects the class chain from type up to but not including Object, nearest base first,
        /// and reports whether all their short names differ. For example two bases both named Node
        /// in different namespaces make it return false. A null type returns true with a null array
        /// and a count of zero.
        /// </summary>
        private static bool GetParentTypes(Type type, out Type[] parentTypes, out int parentTypeCount) {
            bool uniqueNames = true;
            parentTypes = null;
            parentTypeCount = 0;
            if (type != null) {
                while (type != typeof(Object)) {
                    if (type.IsInterface == false) {
                        String s1 = type.Name;
                        // Make sure we don't have another class with the same name in our hierarchy
                        if (uniqueNames) {
                            for (int i = 0; i < parentTypeCount; i++) {
                                String s2 = parentTypes[i].Name;
                                // Comparing length and first character first skips the full string
                                // compare for most non-matching names.
                                if ((s2.Length == s1.Length)
                                    && (s2[0] == s1[0])
                                    && s1 == s2) {
                                    uniqueNames = false;
                                    break;
                                }
                            }
                        }
                        // The array starts at 8 slots and doubles when full, copying the entries
                        // already collected.
                        if (parentTypes == null || parentTypeCount == parentTypes.Length) {
                            Type[] t = new Type[Math.Max(parentTypeCount * 2, 8)];
                            if (parentTypes != null) {
                                Array.Copy(parentTypes, 0, t, 0, parentTypeCount);
                            }
                            parentTypes = t;
                        }
                        parentTypes[parentTypeCount++] = type;
                    }
                    // Moves one level up the chain; the loop ends on reaching Object.
                    type = type.BaseType;
                }
            }
            return uniqueNames;
        }

        /// <summary>
        /// Delegates to GetUninitializedObject, so it follows the same rules, including running a
        /// parameterless constructor when one exists.
        /// </summary>
        public static Object GetSafeUninitializedObject(Type type) {
            return GetUninitializedObject(type);
        }

        /// <summary>
        /// Uses the All context, which gets its own cache entry apart from any other context.
        /// </summary>
        public static MemberInfo[] GetSerializableMembers(Type type) {
            return GetSerializableMembers(type, new StreamingContext(StreamingContextStates.All));
        }

        /// <summary>
        /// Looks up the cache by type and context and builds the list on a miss. The lock is held
        /// while building, so concurrent callers for any key wait instead of building twice. The
        /// build takes the nonSerializedMembers lock inside this one, while
        /// RegisterNonSerializedMembers releases that lock before taking this one, so the two are
        /// never held in opposite order.
        /// </summary>
        public static MemberInfo[] GetSerializableMembers(Type type, StreamingContext context) {
            if (type == null)
                throw new ArgumentNullException("type");
            MemberInfo[] members;
            TypeContextKey key = new TypeContextKey(type, context);
            lock (memberInfoCache) {
                if (!memberInfoCache.TryGetValue(key, out members)) {
                    // If the build throws, for example because CheckSerializable refuses the type,
                    // nothing is cached and a later call checks again, which lets a resolver added
                    // later change the outcome.
                    members = GetSerializableMembersCore(type);
                    memberInfoCache.Add(key, members);
                }
            }
            return members;
        }

        /// <summary>
        /// Returns null when the assembly has no such type instead of throwing; only a null
        /// assembly throws.
        /// </summary>
        public static Type GetTypeFromAssembly(Assembly assembly, String name)
        {
            if (assembly == null) {
                throw new ArgumentNullException("assembly");
            }

            return assembly.GetType(name, false);
        }

        /// <summary>
        /// Value types are made through Activator.CreateInstance. Abstract classes and interfaces
        /// throw MemberAccessException. Other types run their parameterless constructor, public or
        /// not, so field initializers and constructor code do run.
        /// </summary>
        public static Object GetUninitializedObject(Type type)
        {
            if (type == null) {
                throw new ArgumentNullException("type");
            }

            if (type.IsValueType || (type.IsArray && type.GetElementType().IsValueType))
                return Activator.CreateInstance(type);

            if (type.IsAbstract || (type.IsInterface == true))
                throw new MemberAccessException();

            ConstructorInfo info = type.GetConstructor(
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, EmptyTypes, null);
            // With no parameterless constructor, each ResolveObjectConstruction handler is asked
            // in subscription order with one shared args object; the first non-null Result is
            // returned at once. If none supplies one, MissingMethodException is thrown with the
            // type name.
            if (info == null)
            {
                // We didn't find the empty constructor 
                // See if it is registered
                ResolveObjectConstructionEventHandler handler = ResolveObjectConstruction;
                if (handler != null)
                {
                    ResolveObjectConstructionEventArgs args = new ResolveObjectConstructionEventArgs(type);

                    foreach (ResolveObjectConstructionEventHandler currentHandler in handler.GetInvocationList())
                    {
                        currentHandler(null, args);

                        if (args.Result != null)
                        {
                            return args.Result;
                        }
                    }
                }

                throw new MissingMethodException(
                    String.Format(CultureInfo.InvariantCulture, AssemblyResources.mb, type.FullName));
            }
            // The empty argument array matches the parameterless constructor found above.
            return info.Invoke(EmptyObjects);
        }

        /// <summary>
        /// Builds the ordered member list: the type's own fields from GetFields with public and
        /// non-public instance flags, followed by the non-public instance fields of each base class
        /// wrapped in QualifiedFieldInfo. A field is dropped when it is marked NotSerialized or its
        /// name is in the exclusion set of its declaring level's type definition.
        /// </summary>
        private static MemberInfo[] GetSerializableMembersCore(Type type) {
            // Interfaces have no instance fields, so they get an empty list without any
            // serializability check.
            if (type.IsInterface)
                return new MemberInfo[0];
            // Throws before any fields are read when the type itself is not acceptable.
            CheckSerializable(type);
            MemberInfo[] members = null;
            FieldInfo[] fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            // Held for the whole build so the exclusion sets cannot change between the counting
            // pass and the filling pass.
            lock (nonSerializedMembers) {
                Hashtable excluded;
                Type definition = type;
                if (definition.IsGenericType)
                    definition = definition.GetGenericTypeDefinition();
                nonSerializedMembers.TryGetValue(definition, out excluded);
                // The first pass counts kept fields so the result can be sized exactly. For
                // example 5 fields with one marked NotSerialized and one excluded by name give 3;
                // when nothing is dropped the GetFields array itself is used.
                int filled = 0;
                for (int i = 0; i < fields.Length; ++i) {
                    if (excluded == null || !excluded.Contains(fields[i].Name))
                        if (fields[i].IsNotSerialized == false) {
                            filled++;
                        }
                }

                if (filled == fields.Length) {
                    members = fields;
                }
                else {
                    members = new MemberInfo[filled];
                    filled = 0;
                    for (int i = 0; i < fields.Length; ++i) {
                        if (excluded == null || !excluded.Contains(fields[i].Name))
                            if (fields[i].IsNotSerialized == false) {
                                members[filled] = fields[i];
                                filled++;
                            }
                    }
                }
                // Enums and structs return just their own fields without walking a base chain.
                if (type.IsEnum || type.IsValueType)
                    return members;
                type = type.BaseType;
                // A direct subclass of Object has no further base fields to add.
                if (type == null || type == typeof(Object)) // No base type either
                {
                    return members;
                }
                Type[] parentTypes;
                int parentTypeCount;
                bool uniqueNames = GetParentTypes(type, out parentTypes, out parentTypeCount);
                if (parentTypeCount <= 0) // No type to deal with
                    return members;

                ArrayList aFields = new ArrayList();

                for (int j = 0; j < parentTypeCount; j++) {
                    type = parentTypes[j];
                    // Each base class is checked too, so one unacceptable base fails the whole
                    // type.
                    CheckSerializable(type);
                    Type parentDefinition = type;
                    if (parentDefinition.IsGenericType)
                        parentDefinition = parentDefinition.GetGenericTypeDefinition();
                    nonSerializedMembers.TryGetValue(parentDefinition, out excluded);
                    // Only non-public fields are taken at base levels.
                    fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
                    int fieldsLength = fields.Length;


                    if (fieldsLength > 0) {
                        // Base fields are labelled with the base's short name, or its full name
                        // when GetParentTypes found a repeated short name, so same-named fields
                        // from different levels stay distinct.
                        String s = uniqueNames ? type.Name : type.FullName;
                        for (int i = 0; i < fieldsLength; ++i) {
                            if (excluded == null || !excluded.Contains(fields[i].Name))
                                if (fields[i].IsNotSerialized == false) {
                                    aFields.Add(new QualifiedFieldInfo(fields[i], s));
                                }
                        }
                    }
                }

                // The type's own fields come first, then the base fields nearest base first;
                // GetObjectData and PopulateObjectMembers work by index, so writer and reader need
                // this same order.
                if (aFields.Count > 0) {
                    MemberInfo[] mems = new MemberInfo[aFields.Count + members.Length];
                    Array.Copy(members, mems, members.Length);
                    aFields.CopyTo(mems, members.Length);
                    members = mems;
                }
            }
            return members;
        }

        /// <summary>
        /// Writes data[i] into members[i] on obj and returns obj. Null values are skipped, so those
        /// fields keep whatever the object already holds, such as values set by the constructor
        /// GetUninitializedObject ran. The arrays must have equal length; a null member throws with
        /// its index.
        /// </summary>
        public static Object PopulateObjectMembers(Object obj, MemberInfo[] members, Object[] data) {
            if (obj == null)
                throw new ArgumentNullException("obj");
            if (members == null)
                throw new ArgumentNullException("members");
            if (data == null)
                throw new ArgumentNullException("data");
            if (members.Length != data.Length)
                throw new ArgumentException(AssemblyResources.mf);
            for (int i = 0; i < members.Length; i++) {
                MemberInfo member = members[i];
                if (member == null)
                    throw new ArgumentNullException(
                        String.Format(CultureInfo.InvariantCulture, AssemblyResources.me, i));
                if (data[i] != null) {
                    // Only non-null values reach the field check, so a non-field member paired
                    // with a null value passes without error.
                    if (member.MemberType != MemberTypes.Field)
                        SerializationException.ThrowFormatted(AssemblyResources.md, i);
                    ((FieldInfo)member).SetValue(obj, data[i], BindingFlags.Default, defaultBinder, null);
                }
            }
            // For a boxed struct the writes land in the box itself, so the caller must use the
            // returned object to see them.
            return obj;
        }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as any primitive other than IntPtr,
        /// plus DateTime, TimeSpan and Decimal, which are not primitive types.
        /// </summary>
        internal static bool IsSerializablePrimitive(Type type) {
            return type.IsPrimitive && type != typeof(IntPtr)
                   || type == typeof(DateTime)
                   || type == typeof(TimeSpan)
                   || type == typeof(Decimal);
        }
        /// <summary>
        /// GetInterfaces includes interfaces inherited from base types, and the match is by exact
        /// type, so a closed generic interface matches only the same closed type. A null type
        /// returns false.
        /// </summary>
        internal static bool ImplementsInterface(Type type, Type interfaceType) {
            if (type != null) {
                Type[] interfaces = type.GetInterfaces();
                foreach (Type current in interfaces) {
                    if (current == interfaceType)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adding a type already present does nothing, so repeated registration is harmless; a null
        /// type throws ArgumentNullException.
        /// </summary>
        public static void RegisterSerializableType(Type type) {
            if (type == null)
                throw new ArgumentNullException("type");
            if (!serializableTypes.ContainsKey(type))
                serializableTypes.Add(type, null);
        }

        /// <summary>
        /// Registers each type in array order, stopping at the first null with that method's
        /// exception.
        /// </summary>
        public static void RegisterSerializableTypes(params Type[] types) {
            for (int i = 0; i < types.Length; i++)
                RegisterSerializableType(types[i]);
        }

        /// <summary>
        /// Adds names to the exclusion set of the type, creating the set on first use; names
        /// already present are skipped.
        /// </summary>
        public static void RegisterNonSerializedMembers(Type type, params String[] memberNames) {
            Hashtable dontSerialize;
            lock (nonSerializedMembers) {
                // Generic types can be invoked with value types we didn't declare
                // or with types defined outside this assembly. So we just save
                // the metadata against its generic definition
                if (type.IsGenericType)
                    type = type.GetGenericTypeDefinition();
                if (!nonSerializedMembers.TryGetValue(type, out dontSerialize)) {
                    dontSerialize = new Hashtable();
                    nonSerializedMembers.Add(type, dontSerialize);
                }
                for (int i = 0; i < memberNames.Length; i++)
                    if (!dontSerialize.Contains(memberNames[i]))
                        dontSerialize.Add(memberNames[i], memberNames[i]);
            }
            // Member lists cached before this registration still hold these members.
            lock (memberInfoCache)
                memberInfoCache.Clear();
        }

        /// <summary>
        /// Object is always accepted. Any other type asks each handler in subscription order with
        /// one shared args object that starts false, and the first handler to set Result true wins;
        /// with no handlers the answer is false.
        /// </summary>
        internal static bool IsTypeSerializableByResolver(Type type) {
            if (type != objectType) {
                ResolveTypeIsSerializableEventHandler eventHandler = ResolveTypeIsSerializable;
                if (eventHandler == null)
                    return false;
                ResolveTypeIsSerializableEventArgs args = new ResolveTypeIsSerializableEventArgs(type, false);
                foreach (ResolveTypeIsSerializableEventHandler currentHandler in eventHandler.GetInvocationList()) {
                    currentHandler(null, args);
                    if (args.Result)
                        return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores both directions. A later call for the same name overwrites the forward entry, and
        /// since the reverse map is keyed by the target, two names sent to one target keep only the
        /// last source name for writing.
        /// </summary>
        public static void RegisterAssemblyBindingRedirect(string assemblyName, string redirectToAssemblyName) {
            if (assemblyRedirects == null) {
                assemblyRedirects = new StringDictionary();
            }

            assemblyRedirects[assemblyName] = redirectToAssemblyName;
            reverseAssemblyRedirects[redirectToAssemblyName] = assemblyName;
        }

        /// <summary>
        /// Changes assemblyName only when a redirect exists and reports whether it did.
        /// </summary>
        internal static bool TryApplyAssemblyRedirect(ref string assemblyName) {
            if (assemblyRedirects != null) {
                string redirected = assemblyRedirects[assemblyName];
                if (redirected != null) {
                    assemblyName = redirected;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a local assembly name back to the name registered as its source; for example after
        /// redirecting "Old" to "New", a type from "New" is written as "Old".
        /// </summary>
        internal static bool TryReverseAssemblyRedirect(ref string assemblyName) {
            if (reverseAssemblyRedirects != null) {
                string original = reverseAssemblyRedirects[assemblyName];
                if (original != null) {
                    assemblyName = original;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Parses the name into a key and stores both directions. Registering the same type again
        /// replaces its reverse key, so the latest name is the one written.
        /// </summary>
        public static void RegisterTypeBindingRedirect(string assemblyQualifiedName, Type type) {
            TypeBindingKey key = new TypeBindingKey(assemblyQualifiedName);
            typeRedirects[key] = type;
            reverseTypeRedirects[type] = key;
        }

        /// <summary>
        /// Builds a key with the simple flag false, so it finds redirects registered with a full
        /// assembly name rather than the bare runtime name.
        /// </summary>
        internal static bool TryGetTypeRedirect(string assemblyName, string typeName, out Type type) {
            TypeBindingKey key = new TypeBindingKey(assemblyName, typeName);
            return typeRedirects.TryGetValue(key, out type);
        }

        /// <summary>
        /// Appends the runtime assembly name, so the parsed key's assembly part equals it and the
        /// key gets the simple flag. For example "System.Foo" becomes "System.Foo, " followed by
        /// that name.
        /// </summary>
        public static void RegisterRuntimeTypeBindingRedirect(string typeName, Type redirectToType) {
            RegisterTypeBindingRedirect(typeName + ", " + runtimeAssemblyName, redirectToType);
        }

        /// <summary>
        /// Builds a key with the simple flag true, matching entries made by
        /// RegisterRuntimeTypeBindingRedirect.
        /// </summary>
        internal static bool TryGetRuntimeTypeRedirect(string typeName, out Type type) {
            TypeBindingKey key = new TypeBindingKey(runtimeAssemblyName, typeName, true);
            return typeRedirects.TryGetValue(key, out type);
        }

        /// <summary>
        /// A reverse type redirect takes precedence: simple keys report the full name of the
        /// assembly holding Object, others their stored assembly part. Otherwise the type's own
        /// names are used with any reverse assembly redirect applied; redirected types skip that
        /// step.
        /// </summary>
        internal static void GetFormattedType(Type type, out string assemblyName, out string typeName) {
            TypeBindingKey key;
            if (reverseTypeRedirects.TryGetValue(type, out key)) {
                assemblyName = key.IsSimpleAssembly ? typeof(object).Assembly.FullName : key.AssemblyName;
                typeName = key.TypeName;
                return;
            }
            assemblyName = type.Assembly.FullName;
            typeName = type.FullName;
            TryReverseAssemblyRedirect(ref assemblyName);
        }

        /// <summary>
        /// Succeeds only for types redirected from the runtime assembly, returning the stream-side
        /// type name; other types return false with a null name.
        /// </summary>
        internal static bool GetRuntimeType(Type type, out string typeName) {
            TypeBindingKey key;
            typeName = null;
            if (!reverseTypeRedirects.TryGetValue(type, out key) || !key.IsSimpleAssembly)
                return false;
            typeName = key.TypeName;
            return true;
        }
    }
}
