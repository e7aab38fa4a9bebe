/*
 * Tests that a binary formatter, given a surrogate selector, can write and read back several
 * types: data sets and tables, `Type` objects, `DBNull`, hashtables, property collections,
 * exceptions, name-value collections, and generic dictionaries and linked lists. `Formatter`
 * builds a new selector on each call. It fills the selector through `BinarySurrogates.Register`,
 * adds generic surrogates for two closed types, and attaches the selector to a formatter from
 * `TestFormatter.Create`. `RoundTrip` sends each graph through that formatter and back. Other
 * tests check that `Register` refuses bad input, and that the runtime's own formatter can read
 * what this configured formatter writes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using TalraZo.System.Runtime.Serialization;
using TalraZo.System.Runtime.Serialization.Formatters.Binary;
using TalraZo.System.Runtime.Serialization.Surrogates.Binary;
using Xunit;

namespace TalraZo.Serialization.Tests
{
    public class SurrogateTests
    {
        /// <summary>
        /// The three fields cover a runtime type, a type from this test assembly and `DBNull`;
        /// `TypeAndDBNullRoundTrip` expects the same instances back, not equal copies.
        /// </summary>
        [global::System.Serializable]
        private sealed class Holder
        {
            public global::System.Type Runtime, Own;
            public object Null;
        }

        /// <summary>
        /// `Lock` sets the protected `IsReadOnly` flag and returns the same instance, so a
        /// collection can be locked inline where it is passed to `RoundTrip`.
        /// </summary>
        [global::System.Serializable]
        private sealed class LockedNames : NameValueCollection
        {
            public LockedNames Lock()
            {
                IsReadOnly = true;
                return this;
            }
        }

        /// <summary>
        /// A custom comparer, not one of the built-in ones, that defers to `OrdinalIgnoreCase`; the
        /// dictionary test uses it to check that a user-defined comparer survives the round trip.
        /// </summary>
        private sealed class IgnoreCase<T> : EqualityComparer<T>
        {
            public override bool Equals(T x, T y) => global::System.StringComparer.OrdinalIgnoreCase.Equals(x, y);
            public override int GetHashCode(T obj) => global::System.StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
        }

        /// <summary>
        /// A new selector is built on each call because a second `Register` on the same selector
        /// throws `ArgumentException`. Surrogates are added only for `Dictionary&lt;string,
        /// int&gt;` and `LinkedList&lt;int&gt;`; other closed types get none from this method.
        /// </summary>
        private static BinaryFormatter Formatter()
        {
            SurrogateSelector selector = new SurrogateSelector();
            StreamingContext context = new StreamingContext(StreamingContextStates.All);
            BinarySurrogates.Register(selector, context);
            selector.AddSurrogate(typeof(Dictionary<string, int>), context, new DictionarySerializationSurrogate<string, int>());
            selector.AddSurrogate(typeof(LinkedList<int>), context, new LinkedListSerializationSurrogate<int>());
            BinaryFormatter formatter = TestFormatter.Create();
            formatter.SurrogateSelector = selector;
            return formatter;
        }

        /// <summary>
        /// Uses the surrogate-equipped formatter rather than the default one
        /// `TestFormatter.RoundTrip` would create.
        /// </summary>
        private static T RoundTrip<T>(T graph)
        {
            return TestFormatter.RoundTrip(graph, Formatter());
        }

        [Fact]
        public void DataSetAndDataTableRoundTrip()
        {
            DataSet set = new DataSet("Shop");
            DataTable customers = set.Tables.Add("Customers");
            customers.Columns.Add("Id", typeof(int));
            customers.Columns.Add("Name", typeof(string));
            customers.Rows.Add(1, "Ann");
            // A `DBNull` cell, later checked with `Assert.Same` so that the copy holds the
            // singleton itself.
            customers.Rows.Add(2, global::System.DBNull.Value);
            DataTable orders = set.Tables.Add("Orders");
            orders.Columns.Add("CustomerId", typeof(int));
            orders.Columns.Add("Total", typeof(decimal));
            orders.Rows.Add(1, 9.5m);
            // The relation's name is asserted separately, beyond the schema comparison.
            set.Relations.Add("CustomerOrders", customers.Columns["Id"], orders.Columns["CustomerId"]);
            DataTable single = new DataTable("Single");
            single.Columns.Add("Value", typeof(string));
            single.Rows.Add("x");

            // One array carries a data set and a standalone table, so both go through the same
            // stream.
            object[] copy = RoundTrip(new object[] { set, single });

            DataSet setCopy = (DataSet)copy[0];
            // Comparing the XML schema and the XML data covers table names, column types and row
            // values in a single step.
            Assert.Equal(set.GetXmlSchema(), setCopy.GetXmlSchema());
            Assert.Equal(set.GetXml(), setCopy.GetXml());
            Assert.Equal("CustomerOrders", setCopy.Relations[0].RelationName);
            Assert.Same(global::System.DBNull.Value, setCopy.Tables["Customers"].Rows[1]["Name"]);
            DataTable singleCopy = (DataTable)copy[1];
            Assert.Equal("Single", singleCopy.TableName);
            Assert.Equal("x", singleCopy.Rows[0]["Value"]);
        }

        [Fact]
        public void TypeAndDBNullRoundTrip()
        {
            Holder copy = RoundTrip(new Holder { Runtime = typeof(string), Own = typeof(Holder), Null = global::System.DBNull.Value });

            Assert.Same(typeof(string), copy.Runtime);
            Assert.Same(typeof(Holder), copy.Own);
            Assert.Same(global::System.DBNull.Value, copy.Null);
        }

        [Fact]
        public void HashtableAndPropertyCollectionRoundTrip()
        {
            // Keys of mixed types, a string and an int, each mapped to a value of the other kind.
            Hashtable table = new Hashtable { { "a", 1 }, { 2, "b" } };
            // The property collection comes from a table's extended properties and is serialized
            // on its own.
            PropertyCollection properties = new DataTable().ExtendedProperties;
            properties.Add("key", "value");

            object[] copy = RoundTrip(new object[] { table, properties });

            Hashtable tableCopy = (Hashtable)copy[0];
            Assert.Equal(2, tableCopy.Count);
            Assert.Equal(1, tableCopy["a"]);
            Assert.Equal("b", tableCopy[2]);
            PropertyCollection propertiesCopy = (PropertyCollection)copy[1];
            Assert.Single(propertiesCopy);
            Assert.Equal("value", propertiesCopy["key"]);
        }

        [Fact]
        public void ExceptionWithInnerExceptionRoundTrip()
        {
            global::System.InvalidOperationException exception = new global::System.InvalidOperationException("outer", new global::System.ArgumentException("inner"));

            global::System.Exception copy = RoundTrip(exception);

            Assert.IsType<global::System.InvalidOperationException>(copy);
            Assert.Equal("outer", copy.Message);
            // `HResult` is compared for both exceptions so the copy keeps more than the type and
            // message.
            Assert.Equal(exception.HResult, copy.HResult);
            Assert.IsType<global::System.ArgumentException>(copy.InnerException);
            Assert.Equal("inner", copy.InnerException.Message);
            Assert.Equal(exception.InnerException.HResult, copy.InnerException.HResult);
        }

        [Fact]
        public void NameValueCollectionRoundTrip()
        {
            LockedNames names = new LockedNames();
            names.Add("a", "1");
            // Two values under "a": the copy must return both from `GetValues` as {"1","2"}, and
            // list the keys in order a, b.
            names.Add("a", "2");
            names.Add("b", "3");

            // With an ordinal comparer, "a" and "A" are separate keys. Under the collection's
            // default case-insensitive comparer they would merge, and `ordinalCopy["A"]` would
            // read "1,2" instead of "2".
            NameValueCollection ordinal = new NameValueCollection(global::System.StringComparer.Ordinal) { { "a", "1" }, { "A", "2" } };

            LockedNames copy = RoundTrip(names.Lock());
            NameValueCollection ordinalCopy = RoundTrip(ordinal);

            Assert.Equal(new[] { "a", "b" }, copy.AllKeys);
            Assert.Equal(new[] { "1", "2" }, copy.GetValues("a"));
            Assert.Equal("3", copy["b"]);
            // Adding to the copy throws, which shows the read-only flag set by `Lock` was kept.
            Assert.Throws<global::System.NotSupportedException>(() => copy.Add("c", "4"));
            Assert.Equal("2", ordinalCopy["A"]);
        }

        [Fact]
        public void GenericDictionaryAndLinkedListRoundTrip()
        {
            Dictionary<string, int> dictionary = new Dictionary<string, int> { { "one", 1 }, { "two", 2 } };
            // The values are left unsorted, so comparing sequences checks that node order is kept.
            LinkedList<int> list = new LinkedList<int>(new[] { 3, 1, 2 });
            Dictionary<string, int> ignoringCase = new Dictionary<string, int>(new IgnoreCase<string>()) { { "one", 1 } };

            object[] copy = RoundTrip(new object[] { dictionary, list, ignoringCase });

            Assert.Equal(dictionary, (Dictionary<string, int>)copy[0]);
            // The lookup uses a different case from the stored key, so it succeeds only if the
            // copy still has the `IgnoreCase` comparer.
            Assert.Equal(1, ((Dictionary<string, int>)copy[2])["ONE"]);
            Assert.Equal(new[] { 3, 1, 2 }, (LinkedList<int>)copy[1]);
        }

        [Fact]
        public void RegisterRefusesNullSelectorAndSecondRegistration()
        {
            StreamingContext context = new StreamingContext(StreamingContextStates.All);
            SurrogateSelector selector = new SurrogateSelector();
            BinarySurrogates.Register(selector, context);

            Assert.Throws<global::System.ArgumentNullException>(() => BinarySurrogates.Register(null, context));
            // The first registration on this selector succeeded, so a repeat on the same selector
            // must throw `ArgumentException`.
            Assert.Throws<global::System.ArgumentException>(() => BinarySurrogates.Register(selector, context));
        }

        [Fact]
        public void RuntimeFormatterReadsWhatThisOneWrites()
        {
            object[] graph = {
                new global::System.InvalidOperationException("outer", new global::System.Exception("inner")),
                typeof(string), global::System.DBNull.Value, new Dictionary<string, int> { { "one", 1 }, { "two", 2 } } };

            MemoryStream stream = new MemoryStream();
            // The stream is written with the surrogate selector in place.
            Formatter().Serialize(stream, graph);
            stream.Position = 0;
            // Read back by the runtime's `BinaryFormatter` with no selector, so the stream must be
            // in a form the runtime decodes by itself.
            object[] copy = (object[])new global::System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(stream);

            global::System.Exception exception = (global::System.Exception)copy[0];
            Assert.IsType<global::System.InvalidOperationException>(exception);
            Assert.Equal("outer", exception.Message);
            Assert.Equal(((global::System.Exception)graph[0]).HResult, exception.HResult);
            Assert.Equal("inner", exception.InnerException.Message);
            Assert.Same(typeof(string), copy[1]);
            Assert.Same(global::System.DBNull.Value, copy[2]);
            Assert.Equal(graph[3], copy[3]);
        }
    }
}
