/*
 * Helpers that create formatters and pass graphs through a memory stream: either out and back
 * through one formatter, or across between this formatter and the runtime's `BinaryFormatter`.
 * `Create` calls `InitializeTypeTables` before each construction. In the two crossing helpers,
 * both formatters are set to one type format.
 */
using System.IO;
using TalraZo.System.Runtime.Serialization.Formatters;
using TalraZo.System.Runtime.Serialization.Formatters.Binary;
using RuntimeFormatter = System.Runtime.Serialization.Formatters.Binary.BinaryFormatter;
using RuntimeTypeStyle = System.Runtime.Serialization.Formatters.FormatterTypeStyle;

namespace TalraZo.Serialization.Tests
{
    /// <summary>Formatters for the tests, which begin behind the licence check.</summary>
    internal static class TestFormatter
    {
        internal static BinaryFormatter Create()
        {
            BinaryFormatter.InitializeTypeTables();
            return new BinaryFormatter();
        }

        internal static T RoundTrip<T>(T graph, BinaryFormatter formatter = null)
        {
            // A null formatter falls back to a fresh one from `Create`.
            formatter = formatter ?? Create();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, graph);
            // The stream is rewound after writing; otherwise reading would start at its end.
            stream.Position = 0;
            return formatter.Deserialize<T>(stream);
        }

        /// <summary>Written by this formatter, read by the runtime's.</summary>
        internal static object ToRuntime(object graph, FormatterTypeStyle style)
        {
            MemoryStream stream = new MemoryStream();
            BinaryFormatter formatter = Create();
            formatter.TypeFormat = style;
            formatter.Serialize(stream, graph);
            stream.Position = 0;
            // The runtime's enum is a different type, so the style is cast, which maps by numeric
            // value.
            return new RuntimeFormatter { TypeFormat = (RuntimeTypeStyle)style }.Deserialize(stream);
        }

        /// <summary>Written by the runtime's formatter, read by this one.</summary>
        internal static object FromRuntime(object graph, FormatterTypeStyle style)
        {
            MemoryStream stream = new MemoryStream();
            new RuntimeFormatter { TypeFormat = (RuntimeTypeStyle)style }.Serialize(stream, graph);
            stream.Position = 0;
            // Built after the runtime has written, then given the same style before reading.
            BinaryFormatter formatter = Create();
            formatter.TypeFormat = style;
            return formatter.Deserialize(stream);
        }
    }
}
