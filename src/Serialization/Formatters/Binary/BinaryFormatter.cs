/*
 * Writes and reads object graphs and remoting messages as binary streams. Each stream starts with
 * a 17-byte header: one record-type byte, then four 32-bit integers. The third integer is 2 when
 * headers accompany the graph and -1 otherwise. Serialize sends method call and return messages to
 * static ObjectWriter methods and sends other graphs to an ObjectWriter instance. Deserialize and
 * the two ReadCallMessage methods skip the header and hand the reader to ObjectReader. The static
 * initialized flag is set by InitializeTypeTables after TypeTable.FillTypeTables runs, and while
 * it is false each constructor passes its calling assembly to SignatureVerifier.ValidateAssembly.
 */
namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
    using TalraZo.System.Runtime.Remoting.Messaging;
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using System.Security;

    public sealed partial class BinaryFormatter : IFormatter, IRemotingFormatter
    {
        private SerializationBinder _binder;
        private StreamingContext _context;
        private ISurrogateSelector _surrogates;
        private FormatterAssemblyStyle _assemblyFormat;
        /// <summary>
        /// Defaults to TypesAlways, while _assemblyFormat keeps the enum's zero value.
        /// </summary>
        private FormatterTypeStyle _typeFormat = FormatterTypeStyle.TypesAlways;
        /// <summary>
        /// Shared by all instances and false until InitializeTypeTables runs.
        /// </summary>
        internal static bool initialized;

        public BinaryFormatter()
        {
            if (!initialized)
            {
                // Assembly.GetCallingAssembly names the assembly that called this constructor, so
                // the check targets the caller rather than this library.
                SignatureVerifier.ValidateAssembly(Assembly.GetCallingAssembly(), new EventHandler<ProductEventArgs>(BinaryFormatter.OnAssemblyValidated));
            }
            // The parameterless constructor uses a context covering all StreamingContextStates and
            // leaves the selector and binder null.
            this._context = new StreamingContext(StreamingContextStates.All);
        }

        public BinaryFormatter(ISurrogateSelector selector, StreamingContext context)
        {
            if (!initialized)
            {
                SignatureVerifier.ValidateAssembly(Assembly.GetCallingAssembly(), new EventHandler<ProductEventArgs>(BinaryFormatter.OnAssemblyValidated));
            }
            // The selector may be null; it and the context are stored as given.
            this._surrogates = selector;
            this._context = context;
        }

        /// <summary>
        /// The type tables are filled before the flag is set, so constructors that later see the
        /// flag skip the verifier call.
        /// </summary>
        internal static void InitializeTypeTables()
        {
            TypeTable.FillTypeTables();
            initialized = true;
        }

        public FormatterAssemblyStyle AssemblyFormat
        {
            get
            {
                return this._assemblyFormat;
            }
            set
            {
                this._assemblyFormat = value;
            }
        }

        public SerializationBinder Binder
        {
            get
            {
                return this._binder;
            }
            set
            {
                this._binder = value;
            }
        }

        public StreamingContext Context
        {
            get
            {
                return this._context;
            }
            set
            {
                this._context = value;
            }
        }

        public ISurrogateSelector SurrogateSelector
        {
            get
            {
                return this._surrogates;
            }
            set
            {
                this._surrogates = value;
            }
        }

        public FormatterTypeStyle TypeFormat
        {
            get
            {
                return this._typeFormat;
            }
            set
            {
                this._typeFormat = value;
            }
        }
        /// <summary>
        /// Defaults to TypeFilterLevel.Full.
        /// </summary>
        private TypeFilterLevel _filterLevel = TypeFilterLevel.Full;

        public TypeFilterLevel FilterLevel
        {
            get { return _filterLevel; }
            set { _filterLevel = value; }
        }

        
        public object Deserialize(Stream serializationStream)
        {
            return this.Deserialize(serializationStream, null);
        }

        /// <summary>
        /// The cast throws InvalidCastException when the graph is not a T. Unboxing a null result
        /// into a value type T also throws.
        /// </summary>
        public T Deserialize<T>(Stream serializationStream)
        {
            return (T)Deserialize(serializationStream);
        }

        public object Deserialize(Stream serializationStream, HeaderHandler handler)
        {
            if (serializationStream == null)
            {
                throw new ArgumentNullException("serializationStream");
            }
            
            // Only seekable streams can be checked for emptiness up front. An empty non-seekable
            // stream fails later, when the header bytes are read.
            if (serializationStream.CanSeek && (serializationStream.Length == 0L))
            {
                throw new SerializationException(AssemblyResources.FormatterNotInitialized);
            }

            BinaryReader reader = new BinaryReader(serializationStream);
            // Skips the record-type byte and the first header integer. The next integer is 2 only
            // when the writer was given headers.
            reader.ReadByte();
            reader.ReadInt32();
            bool hasHeaders = reader.ReadInt32() == 2;
            reader.ReadInt32();
            reader.ReadInt32();
            // PeekChar looks at the next record without consuming it. A method call or return
            // record makes this overload return null without reading further.
            switch (((BinaryHeader)reader.PeekChar()))
            {
                case BinaryHeader.MethodCall:
                case BinaryHeader.MethodReturn:
                    return null;
            }
            Header[] headers;
            // ObjectReader fills headers alongside the graph, and the handler, if one is given,
            // receives them before the graph is returned.
            ObjectReader objectReader = new ObjectReader(this);
            object graph = objectReader.Deserialize(reader, hasHeaders, out headers);
            if (handler != null)
            {
                handler(headers);
            }
            return graph;
        }

        /// <summary>
        /// Performs the same header checks and skips as Deserialize, then the static
        /// ObjectReader.Deserialize reads a message using the supplied method call message.
        /// </summary>
        internal IMessage ReadCallMessage(Stream serializationStream, HeaderHandler handler, IMethodCallMessage methodCallMessage)
        {
            if (serializationStream == null)
            {
                throw new ArgumentNullException("serializationStream");
            }
            if (serializationStream.CanSeek && (serializationStream.Length == 0L))
            {
                throw new SerializationException(AssemblyResources.FormatterNotInitialized);
            }
            BinaryReader reader = new BinaryReader(serializationStream);
            reader.ReadByte();
            reader.ReadInt32();
            bool isHeaderSet = reader.ReadInt32() == 0x2;
            reader.ReadInt32();
            reader.ReadInt32();
            return ObjectReader.Deserialize(reader, isHeaderSet, handler, methodCallMessage, this);
        }

        /// <summary>
        /// Differs from ReadCallMessage only in passing a URI string instead of a method call
        /// message.
        /// </summary>
        internal IMessage ReadCallMessageByUri(Stream serializationStream, HeaderHandler handler, string uri)
        {
            if (serializationStream == null)
            {
                throw new ArgumentNullException("serializationStream");
            }
            if (serializationStream.CanSeek && (serializationStream.Length == 0L))
            {
                throw new SerializationException(AssemblyResources.FormatterNotInitialized);
            }
            BinaryReader reader = new BinaryReader(serializationStream);
            reader.ReadByte();
            reader.ReadInt32();
            bool isHeaderSet = reader.ReadInt32() == 0x2;
            reader.ReadInt32();
            reader.ReadInt32();
            return ObjectReader.Deserialize(reader, isHeaderSet, handler, this, uri);
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            this.Serialize(serializationStream, graph, null);
        }

        public void Serialize(Stream serializationStream, object graph, Header[] headers)
        {
            if (serializationStream == null)
            {
                throw new ArgumentNullException("serializationStream");
            }
            BinaryWriter binaryWriter = new BinaryWriter(serializationStream);
            // Example: with headers null, this writes the type byte and then 1, -1, 1 and 0 as
            // 32-bit integers, 17 bytes in all.
            binaryWriter.Write((byte)BinaryHeader.SerializedStreamHeader);
            binaryWriter.Write(1);
            binaryWriter.Write((headers != null) ? 2 : -1);
            binaryWriter.Write(1);
            binaryWriter.Write(0);
            // A call message is tested for first, then a return message, and anything else goes to
            // a new ObjectWriter.
            IMethodCallMessage call = graph as IMethodCallMessage;
            if (call != null)
            {
                ObjectWriter.Serialize(binaryWriter, this, call, headers);
                
            }
            else
            {
                IMethodReturnMessage methodReturn = graph as IMethodReturnMessage;
                if (methodReturn != null)
                {
                    ObjectWriter.Serialize(binaryWriter, this, methodReturn, headers);
                }
                else
                {
                    ObjectWriter objectWriter = new ObjectWriter(this);
                    objectWriter.Serialize(binaryWriter, graph, headers);
                    // Only the general path writes the MessageEnd byte here.
                    binaryWriter.Write((byte)BinaryHeader.MessageEnd);
                }
            }
            // Flushes the BinaryWriter so buffered bytes reach the stream. The writer is not
            // disposed, so the stream stays open.
            binaryWriter.Flush();
        }
    }
}
