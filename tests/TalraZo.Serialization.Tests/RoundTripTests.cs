/*
 * Round-trips graphs through TestFormatter and checks that values, shapes and object identity
 * survive. The graphs cover every primitive kind with edge values, single, jagged and rectangular
 * arrays, same-named private fields on base and derived classes, boxed structs behind interface
 * and object fields, cycles, shared references and framework collections. Other tests inspect the
 * written bytes, check that bad input is refused, and read streams across the runtime's formatter
 * in both type styles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TalraZo.System.Runtime.Serialization.Formatters;
using TalraZo.System.Runtime.Serialization.Formatters.Binary;
using Xunit;
using SerializationException = TalraZo.System.Runtime.Serialization.SerializationException;

namespace TalraZo.Serialization.Tests
{
    /// <summary>
    /// Green = 5 gives a non-default, non-sequential underlying value to round-trip.
    /// </summary>
    public enum Colour { Red, Green = 5 }

    public interface IShape { }

    [Serializable]
    public struct Point : IShape
    {
        public int X;
        public string Label;
    }

    [Serializable]
    public class Primitives
    {
        /// <summary>
        /// Values sit at or past type edges, such as long.MinValue, ulong.MaxValue, a byte above
        /// 127, a uint above int.MaxValue and non-ASCII characters, so any truncation or sign
        /// change would alter them.
        /// </summary>
        public bool Bool = true; public byte Byte = 200; public sbyte SByte = -5; public char Char = 'ж';
        public short Int16 = -300; public ushort UInt16 = 60000; public int Int32 = -70000; public uint UInt32 = 4000000000;
        public long Int64 = long.MinValue; public ulong UInt64 = ulong.MaxValue; public float Single = 1.5f; public double Double = Math.PI;
        public decimal Decimal = 123.456m; public DateTime Utc = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        public DateTime Local = new DateTime(2021, 6, 7, 8, 9, 10, DateTimeKind.Local); public TimeSpan Span = TimeSpan.FromMinutes(90);
        public string Text = "héllo"; public string Nothing; public Colour Colour = Colour.Green;
        /// <summary>
        /// These are boxed into object fields, so the reader must restore their exact runtime types
        /// for Equals to match.
        /// </summary>
        public object BoxedInt = 42; public object BoxedDate = new DateTime(1999, 12, 31); public object BoxedEnum = Colour.Red;

        /// <summary>
        /// Compares Kind as well, because DateTime equality ignores it; Nothing must read back as
        /// null.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is Primitives p && p.Bool == Bool && p.Byte == Byte && p.SByte == SByte && p.Char == Char && p.Int16 == Int16 &&
            p.UInt16 == UInt16 && p.Int32 == Int32 && p.UInt32 == UInt32 && p.Int64 == Int64 && p.UInt64 == UInt64 &&
            p.Single == Single && p.Double == Double && p.Decimal == Decimal && p.Utc == Utc && p.Utc.Kind == Utc.Kind &&
            p.Local == Local && p.Local.Kind == Local.Kind && p.Span == Span && p.Text == Text && p.Nothing == null &&
            p.Colour == Colour && Equals(p.BoxedInt, BoxedInt) && Equals(p.BoxedDate, BoxedDate) && Equals(p.BoxedEnum, BoxedEnum);

        public override int GetHashCode() => Int32;
    }

    [Serializable]
    public class Arrays
    {
        public int[] Ints = { 1, 2, 3 };
        /// <summary>
        /// Both "a" entries are one interned literal, and the test expects them to read back as one
        /// instance.
        /// </summary>
        public string[] Strings = { "a", null, "a" };
        /// <summary>
        /// Mixes boxed primitives, a run of consecutive nulls, a string and a boxed struct in one
        /// object array.
        /// </summary>
        public object[] Objects = { 1, null, null, null, "x", new Point { X = 3 } };
        public int[][] Jagged = { new[] { 1 }, null, new[] { 2, 3 } };
        public int[,] Rectangular = { { 1, 2, 3 }, { 4, 5, 6 } };
        public Point[] Structs = { new Point { X = 1, Label = "p" }, new Point { X = 2 } };
    }

    [Serializable]
    public class Base
    {
        /// <summary>
        /// Base and Derived each declare a private field named value, holding 1 and 2; both must
        /// survive without one overwriting the other.
        /// </summary>
        private int value = 1;
        /// <summary>
        /// Set only by this initializer; the cross-formatter test checks that it reads back as 3.
        /// </summary>
        protected int shared = 3;
        public int BaseValue => value;
        public int SharedValue => shared;
    }

    [Serializable]
    public class Derived : Base
    {
        private int value = 2;
        public Point Location;
        /// <summary>
        /// Shape and Anything hold Points boxed behind an interface and an object, unlike the
        /// struct-typed Location.
        /// </summary>
        public IShape Shape;
        public object Anything;
        public int DerivedValue => value;
    }

    [Serializable]
    public class Node
    {
        public string Name;
        public Node Parent;
        public Node Self;
        public List<Node> Children = new List<Node>();
        /// <summary>
        /// Marked NonSerialized, so the 7 set before writing reads back as 0.
        /// </summary>
        [NonSerialized] public int Cache;
    }

    /// <summary>
    /// Lacks [Serializable], so writing it is refused.
    /// </summary>
    public class NotSerializable { public int X; }

    public class RoundTripTests
    {
        [Fact]
        public void PrimitivesStringsNullAndEnumsComeBackEqual()
        {
            Assert.Equal(new Primitives(), TestFormatter.RoundTrip(new Primitives()));
            Assert.Equal("root", TestFormatter.RoundTrip("root"));
            Assert.Null(TestFormatter.RoundTrip<object>(null));
        }

        [Fact]
        public void ArraysComeBackEqual()
        {
            Arrays read = TestFormatter.RoundTrip(new Arrays());
            Assert.Equal(new[] { 1, 2, 3 }, read.Ints);
            Assert.Equal(new[] { "a", null, "a" }, read.Strings);
            Assert.Same(read.Strings[0], read.Strings[2]);
            Assert.Equal(new Arrays().Objects, read.Objects);
            Assert.Equal(new[] { 1 }, read.Jagged[0]);
            Assert.Null(read.Jagged[1]);
            Assert.Equal(new[] { 2, 3 }, read.Jagged[2]);
            Assert.Equal(new Arrays().Rectangular, read.Rectangular);
            Assert.Equal(new Arrays().Structs, read.Structs);
        }

        [Fact]
        public void BaseFieldsOfTheSameNameStructsAndObjectFieldsComeBack()
        {
            Derived graph = new Derived { Location = new Point { X = 4, Label = "l" }, Shape = new Point { X = 5 }, Anything = new Point { X = 6 } };
            Derived read = TestFormatter.RoundTrip(graph);
            Assert.Equal(1, read.BaseValue);
            Assert.Equal(2, read.DerivedValue);
            Assert.Equal(graph.Location, read.Location);
            Assert.Equal(graph.Shape, read.Shape);
            Assert.Equal(graph.Anything, read.Anything);
        }

        [Fact]
        public void SharedReferencesCyclesAndForwardReferencesKeepIdentity()
        {
            // The root refers to itself, lists child twice, and child points back to root. The
            // graph therefore has a cycle, a shared reference and a reference to an object still
            // being written.
            Node root = new Node { Name = "root", Cache = 7 };
            root.Self = root;
            Node child = new Node { Name = "child", Parent = root };
            root.Children.Add(child);
            root.Children.Add(child);
            Node read = TestFormatter.RoundTrip(root);
            Assert.Same(read, read.Self);
            Assert.Equal(2, read.Children.Count);
            Assert.Same(read.Children[0], read.Children[1]);
            Assert.Same(read, read.Children[0].Parent);
            Assert.Equal("child", read.Children[0].Name);
            Assert.Equal(0, read.Cache);
        }

        [Fact]
        public void RegisteredRuntimeTypesComeBack()
        {
            ArrayList list = new ArrayList { 1, "two", null };
            Queue queue = new Queue(new object[] { "a", "b" });
            // Framework collections must read back with their contents and their order.
            object[] read = TestFormatter.RoundTrip(new object[] { list, queue, new List<int> { 5, 6 } });
            Assert.Equal(list, (ArrayList)read[0]);
            Assert.Equal(new object[] { "a", "b" }, ((Queue)read[1]).ToArray());
            Assert.Equal(new List<int> { 5, 6 }, (List<int>)read[2]);
        }

        [Fact]
        public void ARepeatedClassAndItsLibraryAreWrittenOnceAndRegisteredMembersLeftOut()
        {
            MemoryStream stream = new MemoryStream();
            TestFormatter.Create().Serialize(stream, new object[] { new Point(), new Point(), new ArrayList() });
            string text = global::System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // Two Points are written, yet the type's full name and its assembly name each appear
            // once in the bytes.
            Assert.Single(global::System.Text.RegularExpressions.Regex.Matches(text, typeof(Point).FullName));
            Assert.Single(global::System.Text.RegularExpressions.Regex.Matches(text, typeof(Point).Assembly.GetName().Name + ","));
            // Even with an ArrayList in the graph, the member name _syncRoot is not written.
            Assert.DoesNotContain("_syncRoot", text);
        }

        [Fact]
        public void MistakesAreRefused()
        {
            BinaryFormatter formatter = TestFormatter.Create();
            Assert.Throws<SerializationException>(() => formatter.Serialize(new MemoryStream(), new NotSerializable()));
            // An empty stream is refused with SerializationException rather than read as null.
            Assert.Throws<SerializationException>(() => formatter.Deserialize(new MemoryStream()));
            Assert.Throws<ArgumentNullException>(() => formatter.Deserialize(null));
            Assert.Throws<ArgumentNullException>(() => formatter.Serialize(null, 1));
        }

        [Fact]
        public void TheRuntimesFormatterAndThisOneReadEachOthersStreams()
        {
            // Runs every check for both type styles and for both of TestFormatter's
            // cross-formatter delegates, each taking the graph and the style.
            foreach (FormatterTypeStyle style in new[] { FormatterTypeStyle.TypesAlways, FormatterTypeStyle.TypesWhenNeeded })
            foreach (Func<object, FormatterTypeStyle, object> send in new Func<object, FormatterTypeStyle, object>[] { TestFormatter.ToRuntime, TestFormatter.FromRuntime })
            {
                Func<object, object> direction = graph => send(graph, style);
                Node root = new Node { Name = "root" };
                root.Children.Add(new Node { Name = "child", Parent = root });
                object[] read = (object[])direction(new object[] { new Primitives(), new Derived { Anything = new Point { X = 1 } }, root });
                Assert.Equal(new Primitives(), read[0]);
                Assert.Equal(2, ((Derived)read[1]).DerivedValue);
                Assert.Equal(1, ((Derived)read[1]).BaseValue);
                // The protected base field, set only by its initializer, must also come back from
                // the other formatter's stream.
                Assert.Equal(3, ((Derived)read[1]).SharedValue);
                // The child's Parent must be the read root itself, so the back reference resolves
                // to the same instance across formatters.
                Assert.Same(read[2], ((Node)read[2]).Children[0].Parent);
                Arrays arrays = (Arrays)direction(new Arrays());
                Assert.Equal(new Arrays().Rectangular, arrays.Rectangular);
                Assert.Equal(new Arrays().Jagged[2], arrays.Jagged[2]);
                Assert.Equal(new Arrays().Structs, arrays.Structs);
                Assert.Equal(new Arrays().Objects, arrays.Objects);
            }
        }
    }
}
