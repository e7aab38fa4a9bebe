/*
 * Exercises the formatter's extension points and options on small purpose-built types:
 * ISerializable, object references, callbacks, surrogate chains, binders, assembly and type
 * styles, filter levels and headers, plus the public FormatterServices, ObjectIDGenerator and
 * SurrogateSelector calls. PlainSurrogate keeps its context and callback count in static fields
 * that persist across tests. RegistrationTests and AssemblyRedirectTests change process-wide
 * registrations, so they join the "Global state" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using TalraZo.System.Runtime.Remoting.Messaging;
using TalraZo.System.Runtime.Serialization;
using TalraZo.System.Runtime.Serialization.Formatters;
using TalraZo.System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace TalraZo.Serialization.Tests
{
    /// <summary>
    /// Writes its child and the writing context under "child" and "seen". The serialization
    /// constructor then appends "/" and the reading context, so with "ctx" on both sides Seen reads
    /// back as "ctx/ctx".
    /// </summary>
    [Serializable]
    public class Custom : ISerializable
    {
        public Node Child;
        public object Seen;
        private Custom() { }
        public Custom(Node child) { Child = child; }
        protected Custom(SerializationInfo info, StreamingContext context)
        {
            Child = (Node)info.GetValue("child", typeof(Node));
            Seen = info.GetString("seen") + "/" + context.Context;
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("child", Child);
            info.AddValue("seen", context.Context, typeof(string));
        }
    }

    /// <summary>
    /// Has GetObjectData but no (SerializationInfo, StreamingContext) constructor, so reading it
    /// back fails with SerializationException.
    /// </summary>
    [Serializable]
    public class NoSerializationConstructor : ISerializable
    {
        public void GetObjectData(SerializationInfo info, StreamingContext context) => info.AddValue("x", 1);
    }

    /// <summary>
    /// With Twice set, GetRealObject returns a fresh Proxy whose Twice is false, and that Proxy's
    /// GetRealObject returns a Node. The reader must therefore resolve more than once before it
    /// reaches a non-reference object.
    /// </summary>
    [Serializable]
    public class Proxy : IObjectReference
    {
        public string Name;
        public bool Twice;
        public object GetRealObject(StreamingContext context) => Twice ? (object)new Proxy { Name = Name } : new Node { Name = Name };
    }

    /// <summary>
    /// OnDeserialization dereferences Child, so it only succeeds if the graph is filled in before
    /// callbacks run.
    /// </summary>
    [Serializable]
    public class Callback : IDeserializationCallback
    {
        public Node Child;
        public string SeenName;
        public void OnDeserialization(object sender) => SeenName = Child.Name;
    }

    [Serializable]
    public class Sponsor : global::System.Runtime.Remoting.Lifetime.ISponsor
    {
        public TimeSpan Renewal(global::System.Runtime.Remoting.Lifetime.ILease lease) => TimeSpan.Zero;
    }

    public class PlainBase { public int X; }
    public class Plain : PlainBase { }

    /// <summary>
    /// Writes X doubled and reads it back halved plus one. For example, 10 becomes 20 in the stream
    /// and 11 on reading, which shows the surrogate handled both directions. The static fields
    /// outlive each test and record the last writing context and the number of callbacks.
    /// </summary>
    public class PlainSurrogate : ISerializationSurrogate, IDeserializationCallback
    {
        public static object LastContext;
        public static int Callbacks;
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.AddValue("twice", ((PlainBase)obj).X * 2);
            LastContext = context.Context;
        }
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            ((PlainBase)obj).X = info.GetInt32("twice") / 2 + 1;
            return obj;
        }
        public void OnDeserialization(object sender) => Callbacks++;
    }

    [Serializable] public class Version1 { public int X; }
    [Serializable] public class Version2 { public int X; }

    public class VersionBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName) => typeName == typeof(Version1).FullName ? typeof(Version2) : null;
    }

    [Serializable] public class RedirectedThing { public int X; }
    [Serializable] public class RuntimeThing { public int X; }
    public class Unmarked { public int X; }
    public class ResolvedUnmarked { public int X; }
    /// <summary>
    /// Has no parameterless constructor; the ResolveObjectConstruction handler in RegistrationTests
    /// supplies an instance for it, while NeverConstructed gets none.
    /// </summary>
    [Serializable] public class Constructed { public int X; public Constructed(int x) { X = x; } }
    [Serializable] public class NeverConstructed { public int X; public NeverConstructed(int x) { X = x; } }

    public class OptionsAndHooksTests
    {
        private static BinaryFormatter WithContext(ISurrogateSelector selector = null)
        {
            BinaryFormatter.InitializeTypeTables();
            return new BinaryFormatter(selector, new StreamingContext(StreamingContextStates.File, "ctx"));
        }

        [Fact]
        public void ISerializableIsWrittenThroughItsInfoAndReadThroughItsConstructor()
        {
            Custom read = TestFormatter.RoundTrip(new Custom(new Node { Name = "later" }), WithContext());
            Assert.Equal("later", read.Child.Name);
            Assert.Equal("ctx/ctx", read.Seen);
            Assert.Throws<SerializationException>(() => TestFormatter.RoundTrip(new NoSerializationConstructor()));
        }

        [Fact]
        public void AnObjectReferenceIsReplacedByItsRealObjectAlsoAlongAChain()
        {
            Proxy proxy = new Proxy { Name = "real", Twice = true };
            // The same proxy sits in slots 0 and 2, so both slots resolve to one Node; a plain
            // Node sits between them.
            object[] read = TestFormatter.RoundTrip(new object[] { proxy, new Node(), proxy });
            Assert.Equal("real", ((Node)read[0]).Name);
            Assert.Same(read[0], read[2]);
        }

        [Fact]
        public void DeserializationCallbacksRunOnceTheGraphIsComplete()
        {
            SurrogateSelector selector = new SurrogateSelector();
            selector.AddSurrogate(typeof(PlainBase), new StreamingContext(StreamingContextStates.File, "ctx"), new PlainSurrogate());
            int before = PlainSurrogate.Callbacks;
            object[] read = TestFormatter.RoundTrip(new object[] { new Callback { Child = new Node { Name = "n" } }, new Plain() }, WithContext(selector));
            Assert.Equal("n", ((Callback)read[0]).SeenName);
            // Callbacks is static and shared, so the test compares it with its earlier value; the
            // single Plain object handled by the surrogate raises it by exactly one.
            Assert.Equal(before + 1, PlainSurrogate.Callbacks);
        }

        [Fact]
        public void AChainedSurrogateForABaseTypeWritesAndFillsASubclassWithTheContext()
        {
            SurrogateSelector first = new SurrogateSelector(), second = new SurrogateSelector();
            second.AddSurrogate(typeof(PlainBase), new StreamingContext(StreamingContextStates.File, "ctx"), new PlainSurrogate());
            first.ChainSelector(second);
            // The surrogate sits on the chained selector and is registered for the base type
            // PlainBase, yet it handles a Plain: 10 is written as 20 and read back as 11.
            Plain read = TestFormatter.RoundTrip(new Plain { X = 10 }, WithContext(first));
            Assert.Equal(11, read.X);
            Assert.Equal("ctx", PlainSurrogate.LastContext);
        }

        [Fact]
        public void TheBinderAndTheAssemblyFormatBindTheStreamsNames()
        {
            BinaryFormatter formatter = TestFormatter.Create();
            formatter.Binder = new VersionBinder();
            // The binder turns Version1 into Version2 on reading, and X = 3 carries over into the
            // same-named field.
            Assert.Equal(3, ((Version2)TestFormatter.RoundTrip<object>(new Version1 { X = 3 }, formatter)).X);

            MemoryStream stream = new MemoryStream();
            formatter = TestFormatter.Create();
            formatter.Serialize(stream, new Version1 { X = 4 });
            string version = typeof(Version1).Assembly.GetName().Version.ToString();
            // Latin-1 maps every byte to one character and back, so the stream survives the trip
            // through a string apart from the replaced text.
            Encoding latin1 = Encoding.GetEncoding(28591);
            // Rewrites the writer's assembly version in the stream by turning each 0 into 9, so
            // the version no longer matches the loaded assembly.
            byte[] bytes = latin1.GetBytes(latin1.GetString(stream.ToArray()).Replace("Version=" + version, "Version=" + version.Replace('0', '9')));
            // Simple ignores the version and binds the changed name to the loaded assembly; Full
            // requires the exact version and refuses the stream.
            formatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
            Assert.Equal(4, ((Version1)formatter.Deserialize(new MemoryStream(bytes))).X);
            formatter.AssemblyFormat = FormatterAssemblyStyle.Full;
            Assert.Throws<SerializationException>(() => formatter.Deserialize(new MemoryStream(bytes)));
        }

        [Fact]
        public void BothTypeFormatsReadBack()
        {
            BinaryFormatter formatter = TestFormatter.Create();
            foreach (FormatterTypeStyle style in new[] { FormatterTypeStyle.TypesAlways, FormatterTypeStyle.TypesWhenNeeded })
            {
                formatter.TypeFormat = style;
                MemoryStream stream = new MemoryStream();
                formatter.Serialize(stream, new List<int> { 1, 2 });
                // Byte 17 of the stream differs between the two styles, 4 for TypesAlways and 2
                // for TypesWhenNeeded, which shows the option changes what is written.
                Assert.Equal(style == FormatterTypeStyle.TypesAlways ? 4 : 2, stream.ToArray()[17]);
            }
            // The loop leaves TypeFormat at TypesWhenNeeded, so these round trips check that
            // style.
            Assert.Equal(new List<int> { 1, 2 }, TestFormatter.RoundTrip(new List<int> { 1, 2 }, formatter));
            Assert.Equal(new Primitives(), TestFormatter.RoundTrip(new Primitives(), formatter));
        }

        [Fact]
        public void TheLowFilterLevelRefusesRemotingTypes()
        {
            BinaryFormatter formatter = TestFormatter.Create();
            Assert.IsType<Sponsor>(TestFormatter.RoundTrip(new Sponsor(), formatter));
            // Low still reads ordinary serializable types such as Version1, but it refuses, with a
            // SecurityException, the Sponsor that the default level accepted.
            formatter.FilterLevel = TypeFilterLevel.Low;
            Assert.Equal(5, TestFormatter.RoundTrip(new Version1 { X = 5 }, formatter).X);
            Assert.Throws<global::System.Security.SecurityException>(() => TestFormatter.RoundTrip(new Sponsor(), formatter));
        }

        [Fact]
        public void HeadersAreWrittenUnderTheRuntimesNameAndReachTheHandler()
        {
            BinaryFormatter formatter = TestFormatter.Create();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, "graph", new[] { new Header("h", 5) });
            // The header array is written under the runtime's Header type name, even though the
            // test passes this library's Header.
            Assert.Contains("System.Runtime.Remoting.Messaging.Header", Encoding.UTF8.GetString(stream.ToArray()));
            Header[] seen = null;
            stream.Position = 0;
            Assert.Equal("graph", formatter.Deserialize(stream, headers => seen = headers));
            Assert.Equal("h", seen[0].Name);
            Assert.Equal(5, seen[0].Value);
            stream.Position = 0;
            Assert.Equal("graph", formatter.Deserialize(stream));
            stream = new MemoryStream();
            // A null graph with headers still delivers the headers to the handler and reads back
            // as null.
            formatter.Serialize(stream, null, new[] { new Header("null graph", 6) });
            stream.Position = 0;
            Assert.Null(formatter.Deserialize(stream, headers => seen = headers));
            Assert.Equal("null graph", seen[0].Name);
        }

        [Fact]
        public void FormatterServicesPublicCalls()
        {
            MemberInfo[] members = FormatterServices.GetSerializableMembers(typeof(Derived));
            // Derived's members include the base class's private value as "Base+value", so the two
            // same-named fields stay distinct.
            Assert.Contains(members, m => m.Name == "Base+value");
            Assert.Contains(members, m => m.Name == "value");
            Derived source = new Derived { Anything = "a" };
            object[] data = FormatterServices.GetObjectData(source, members);
            Derived target = (Derived)FormatterServices.PopulateObjectMembers(FormatterServices.GetUninitializedObject(typeof(Derived)), members, data);
            Assert.Equal("a", target.Anything);
            Assert.Same(typeof(Node), FormatterServices.GetTypeFromAssembly(typeof(Node).Assembly, typeof(Node).FullName));

            Assert.Throws<ArgumentNullException>(() => FormatterServices.GetSerializableMembers(null));
            Assert.Throws<SerializationException>(() => FormatterServices.GetSerializableMembers(typeof(NotSerializable)));
            // One value for several members is refused with ArgumentException; a null entry among
            // the members gives ArgumentNullException.
            Assert.Throws<ArgumentException>(() => FormatterServices.PopulateObjectMembers(target, members, new object[1]));
            Assert.Throws<ArgumentNullException>(() => FormatterServices.GetObjectData(source, new MemberInfo[1]));
            Assert.Throws<MemberAccessException>(() => FormatterServices.GetUninitializedObject(typeof(SerializationBinder)));
            Assert.Throws<ArgumentNullException>(() => FormatterServices.GetTypeFromAssembly(null, "x"));
        }

        [Fact]
        public void ObjectIdGeneratorIssuesOneIdPerObject()
        {
            ObjectIDGenerator generator = new ObjectIDGenerator();
            object a = new object();
            bool firstTime;
            // For an object it has not seen, HasId reports 0 and firstTime true without assigning
            // an ID. GetId then assigns one, returns the same ID again for that object, and issues
            // a different ID for another object.
            Assert.Equal(0, generator.HasId(a, out firstTime));
            Assert.True(firstTime);
            long id = generator.GetId(a, out firstTime);
            Assert.True(firstTime);
            Assert.Equal(id, generator.GetId(a, out firstTime));
            Assert.False(firstTime);
            Assert.NotEqual(id, generator.GetId(new object(), out firstTime));
            Assert.Throws<ArgumentNullException>(() => generator.GetId(null, out firstTime));
        }

        [Fact]
        public void SurrogateSelectorAddsFindsRemovesAndRefusesCycles()
        {
            StreamingContext context = new StreamingContext(StreamingContextStates.All);
            SurrogateSelector a = new SurrogateSelector(), b = new SurrogateSelector();
            PlainSurrogate surrogate = new PlainSurrogate();
            a.AddSurrogate(typeof(PlainBase), context, surrogate);
            ISurrogateSelector found;
            // A surrogate registered for PlainBase is found when asking about Plain, and found
            // names the selector that held it.
            Assert.Same(surrogate, a.GetSurrogate(typeof(Plain), context, out found));
            Assert.Same(a, found);
            Assert.Throws<ArgumentException>(() => a.AddSurrogate(typeof(PlainBase), context, surrogate));
            a.RemoveSurrogate(typeof(PlainBase), context);
            Assert.Null(a.GetSurrogate(typeof(Plain), context, out found));

            a.ChainSelector(b);
            // Chaining a selector to itself gives SerializationException. Chaining b back to a,
            // which already leads to b, would close a loop and gives ArgumentException.
            Assert.Throws<SerializationException>(() => a.ChainSelector(a));
            Assert.Throws<ArgumentException>(() => b.ChainSelector(a));
        }
    }
}

namespace TalraZo.Serialization.Tests
{
    /// <summary>
    /// The registrations and resolver handlers here are static and stay in force after each test,
    /// so this class joins the collection that runs apart from the others.
    /// </summary>
    [Collection("Global state")]
    public class RegistrationTests
    {
        [Fact]
        public void TypeAndRuntimeTypeRedirectsChangeTheNamesWrittenAndTheTypesRead()
        {
            // The redirect replaces the name written for RedirectedThing with the legacy type and
            // assembly name, and reading maps that name back to RedirectedThing.
            FormatterServices.RegisterTypeBindingRedirect("Legacy.Thing, LegacyAssembly", typeof(RedirectedThing));
            // The runtime redirect gives RuntimeThing a bare type name; the stream shows that
            // name, and reading it yields RuntimeThing again.
            FormatterServices.RegisterRuntimeTypeBindingRedirect("System.LegacyRuntimeThing", typeof(RuntimeThing));
            MemoryStream stream = new MemoryStream();
            TestFormatter.Create().Serialize(stream, new object[] { new RedirectedThing { X = 1 }, new RuntimeThing { X = 2 } });
            string text = Encoding.UTF8.GetString(stream.ToArray());
            Assert.Contains("Legacy.Thing", text);
            Assert.Contains("LegacyAssembly", text);
            Assert.Contains("System.LegacyRuntimeThing", text);
            stream.Position = 0;
            object[] read = (object[])TestFormatter.Create().Deserialize(stream);
            Assert.Equal(1, ((RedirectedThing)read[0]).X);
            Assert.Equal(2, ((RuntimeThing)read[1]).X);
        }

        [Fact]
        public void RegistrationAndResolversMakeTypesSerializableAndConstructible()
        {
            FormatterServices.RegisterSerializableType(typeof(Unmarked));
            FormatterServices.ResolveTypeIsSerializable += (s, e) => e.Result |= e.Type == typeof(ResolvedUnmarked);
            // Gives the reader an instance of Constructed to fill, since the type has no
            // parameterless constructor; the instance's 0 is then overwritten by the stream's 3.
            FormatterServices.ResolveObjectConstruction += (s, e) => { if (e.Type == typeof(Constructed)) e.Result = new Constructed(0); };
            Assert.Equal(1, TestFormatter.RoundTrip(new Unmarked { X = 1 }).X);
            Assert.Equal(2, TestFormatter.RoundTrip(new ResolvedUnmarked { X = 2 }).X);
            Assert.Equal(3, TestFormatter.RoundTrip(new Constructed(3)).X);
            Assert.Throws<MissingMethodException>(() => TestFormatter.RoundTrip(new NeverConstructed(4)));
        }
    }

    [Collection("Global state")]
    public class AssemblyRedirectTests
    {
        [Fact]
        public void AnAssemblyRedirectChangesTheNameWrittenAndTheAssemblyRead()
        {
            string real = typeof(Version1).Assembly.FullName;
            // While this is registered, the writer puts the legacy assembly name in place of the
            // real one, and reading maps the legacy name back. Redirecting the real name to itself
            // afterwards undoes this for later tests.
            FormatterServices.RegisterAssemblyBindingRedirect("LegacyAssembly, Version=1.0.0.0", real);
            try
            {
                MemoryStream stream = new MemoryStream();
                TestFormatter.Create().Serialize(stream, new Version1 { X = 5 });
                string text = Encoding.UTF8.GetString(stream.ToArray());
                Assert.Contains("LegacyAssembly, Version=1.0.0.0", text);
                Assert.DoesNotContain(real, text);
                stream.Position = 0;
                Assert.Equal(5, ((Version1)TestFormatter.Create().Deserialize(stream)).X);
            }
            finally
            {
                FormatterServices.RegisterAssemblyBindingRedirect(real, real);
            }
        }
    }
}
