/*
 * Round-trips remoting call and return messages through the formatter and checks what comes back.
 * Write serializes a message, with optional headers, into a rewound memory stream. ReadCall reads
 * it back as a call bound to a fixed URI, and ReadReturn reads a response together with the call
 * it answers. The tests cover argument values, out arguments that share identity with the return
 * value, exceptions, property order, header delivery and byte-for-byte equality with the runtime
 * formatter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TalraZo.System.Runtime.Remoting.Messaging;
using Xunit;
using RuntimeFormatter = System.Runtime.Serialization.Formatters.Binary.BinaryFormatter;
using RuntimeHeader = System.Runtime.Remoting.Messaging.Header;
using RuntimeMethodCall = System.Runtime.Remoting.Messaging.MethodCall;

namespace TalraZo.Serialization.Tests
{
    [Serializable]
    public class Parcel
    {
        public int Weight;
    }

    public class Calculator { }

    public class MessageTests
    {
        /// <summary>
        /// ReadCall passes this to ReadCallMessageByUri, and the call it reads back reports it as
        /// its Uri and as the __Uri property.
        /// </summary>
        private const string Uri = "tcp://host/calculator";
        private static readonly string TypeName = typeof(Calculator).AssemblyQualifiedName;
        /// <summary>
        /// Shared by several tests, both as the call to send and as the call a response answers:
        /// Add with arguments 2 and 3.
        /// </summary>
        private static readonly MethodCall AddCall = new MethodCall(null, "Add", TypeName, null, new object[] { 2, 3 });

        private static MemoryStream Write(IMessage message, Header[] headers = null)
        {
            MemoryStream stream = new MemoryStream();
            TestFormatter.Create().Serialize(stream, message, headers);
            stream.Position = 0;
            return stream;
        }

        private static IMethodCallMessage ReadCall(IMethodCallMessage call, HeaderHandler handler = null, Header[] headers = null) =>
            (IMethodCallMessage)TestFormatter.Create().ReadCallMessageByUri(Write(call, headers), handler, Uri);

        private static IMethodReturnMessage ReadReturn(IMethodReturnMessage response, IMethodCallMessage call) =>
            (IMethodReturnMessage)TestFormatter.Create().ReadCallMessage(Write(response), null, call);

        /// <summary>
        /// Flattens a dictionary into key, value, key, value order, so one assertion can check both
        /// the entries and their enumeration order.
        /// </summary>
        private static List<object> Entries(IDictionary properties)
        {
            List<object> entries = new List<object>();
            foreach (DictionaryEntry entry in properties)
                entries.AddRange(new[] { entry.Key, entry.Value });
            return entries;
        }

        [Fact]
        public void CallToAddIsReadBackWithItsUri()
        {
            IMethodCallMessage call = ReadCall(AddCall);
            Assert.Equal(new object[] { "Add", TypeName, Uri }, new object[] { call.MethodName, call.TypeName, call.Uri });
            Assert.Equal(new object[] { 2, 3 }, call.Args);
            // Plain Deserialize of a call-message stream yields null, unlike ReadCallMessageByUri.
            Assert.Null(TestFormatter.Create().Deserialize(Write(AddCall)));
        }

        [Fact]
        public void CallWithObjectArgumentIsReadBack()
        {
            IMethodCallMessage call = ReadCall(new MethodCall(null, "Weigh", TypeName, null, new object[] { new Parcel { Weight = 7 }, null }));
            Assert.Equal("Weigh", call.MethodName);
            Assert.Equal(7, Assert.IsType<Parcel>(call.Args[0]).Weight);
            Assert.Null(call.Args[1]);
        }

        [Fact]
        public void ReturnOfFiveIsReadBackForItsCall()
        {
            IMethodReturnMessage response = ReadReturn(new MethodResponse(AddCall, 5, null, null), AddCall);
            Assert.Equal(5, response.ReturnValue);
            Assert.Equal("Add", response.MethodName);
        }

        [Fact]
        public void ReturnWithOutArgAndObjectReturnValueIsReadBack()
        {
            Parcel parcel = new Parcel { Weight = 9 };
            IMethodReturnMessage response = ReadReturn(new MethodResponse(AddCall, parcel, new object[] { parcel }, null), AddCall);
            Assert.Equal(9, Assert.IsType<Parcel>(response.ReturnValue).Weight);
            // The out argument and the return value were one object when written, so after reading
            // the single out argument is the same instance as the return value.
            Assert.Same(response.ReturnValue, Assert.Single(response.OutArgs));
        }

        [Fact]
        public void ReturnCarryingExceptionIsReadBack()
        {
            IMethodReturnMessage response = ReadReturn(new MethodResponse(AddCall, null, null, new InvalidOperationException("overflow")), AddCall);
            Assert.Equal("overflow", Assert.IsType<InvalidOperationException>(response.Exception).Message);
            Assert.Null(response.ReturnValue);
        }

        [Fact]
        public void PropertiesEnumerateTheirKeysAndValues()
        {
            IMethodCallMessage call = ReadCall(AddCall);
            // A key added beyond the fixed message keys is enumerated after them.
            call.Properties["Extra"] = 1;
            // Call properties enumerate in this fixed order; the signature and the call context
            // are null for this call.
            Assert.Equal(new object[] { "__Uri", Uri, "__MethodName", "Add", "__MethodSignature", null, "__TypeName", TypeName,
                "__Args", call.Args, "__CallContext", null, "Extra", 1 }, Entries(call.Properties));
            IMethodReturnMessage response = ReadReturn(new MethodResponse(call, 5, null, null), call);
            // A response enumerates its keys in a different order from a call, and lists the out
            // arguments and the return value in place of the arguments.
            Assert.Equal(new object[] { "__Uri", Uri, "__MethodName", "Add", "__TypeName", TypeName, "__MethodSignature", null,
                "__OutArgs", response.OutArgs, "__Return", 5, "__CallContext", null }, Entries(response.Properties));
        }

        [Fact]
        public void HeadersReachTheHandler()
        {
            Header[] received = null;
            // The handler receives the headers written with the call, and the Token header keeps
            // both its name and its value.
            ReadCall(AddCall, headers => received = headers, new[] { new Header("Token", "abc") });
            Assert.Equal("Token", Assert.Single(received).Name);
            Assert.Equal("abc", received[0].Value);
        }

        [Fact]
        public void CallIsWrittenAsTheRuntimeWritesIt()
        {
            object[] args = { new Parcel { Weight = 7 }, null };
            MemoryStream expected = new MemoryStream();
            // Builds the expected bytes with the runtime's own MethodCall, constructed from
            // headers that name the method, the type and the arguments. The formatter's bytes for
            // the equivalent call must match exactly, including the object argument and the null.
            new RuntimeFormatter().Serialize(expected, new RuntimeMethodCall(new[] {
                new RuntimeHeader("__MethodName", "Weigh"), new RuntimeHeader("__TypeName", TypeName), new RuntimeHeader("__Args", args) }));
            Assert.Equal(expected.ToArray(), Write(new MethodCall(null, "Weigh", TypeName, null, args)).ToArray());
        }
    }
}
