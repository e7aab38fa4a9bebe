/*
 * Maps between CLR types and the binary format's primitive codes and type prefixes, and reverses
 * byte order in arrays of fixed-size values. The static constructor only allocates the two lookup
 * tables. FillTypeTables must run, as BinaryFormatter.InitializeTypeTables does, before
 * GetBinaryTypeCode or GetPrimitiveType return useful values. _typeCodes is indexed by
 * System.TypeCode and yields a PrimitiveType byte, while _primitiveTypes is indexed by
 * PrimitiveType and yields the CLR type. The two tables are therefore inverse lookups for the
 * types filled in.
 */
namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
    using TalraZo.System.Runtime.Remoting.Messaging;
    using TalraZo.System.Security.Principal;
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Reflection;
    using global::System.Runtime.InteropServices;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using global::System.Text;
    using global::System.Threading;

    /// <summary>
    /// Static-only helper; the private constructor prevents instances.
    /// </summary>
    internal class TypeTable
    {
       
        private static Type[] _primitiveTypes;
        private static byte[] _typeCodes;
        /// <summary>
        /// Cached from typeof(object) so that GetTypePrefix can recognise core-library types by
        /// comparing assemblies.
        /// </summary>
        internal static Assembly corlibAssembly;
        internal static string corlibAssemblyName;
        
        private TypeTable()
        {
        }

        static TypeTable()
        {
            corlibAssembly = typeof(object).Assembly;
            corlibAssemblyName = typeof(object).Assembly.FullName;
            // 19 slots hold the PrimitiveType codes. 30 slots exceed the highest TypeCode, so any
            // result of Type.GetTypeCode is a valid index.
            _primitiveTypes = new Type[19];
            _typeCodes = new byte[30];
        }

        internal static void FillTypeTables()
        {
            _primitiveTypes[(int) PrimitiveType.Boolean] = typeof(bool);
            _primitiveTypes[(int) PrimitiveType.Byte] = typeof(byte);
            _primitiveTypes[(int) PrimitiveType.Char] = typeof(char);
            _primitiveTypes[(int) PrimitiveType.TimeSpan] = typeof(TimeSpan);
            _primitiveTypes[(int) PrimitiveType.DateTime] = typeof(DateTime);
            _primitiveTypes[(int) PrimitiveType.Decimal] = typeof(decimal);
            _primitiveTypes[(int) PrimitiveType.Double] = typeof(double);
            _primitiveTypes[(int) PrimitiveType.Int16] = typeof(short);
            _primitiveTypes[(int) PrimitiveType.Int32] = typeof(int);
            _primitiveTypes[(int) PrimitiveType.Int64] = typeof(long);
            _primitiveTypes[(int) PrimitiveType.SByte] = typeof(sbyte);
            _primitiveTypes[(int) PrimitiveType.Single] = typeof(float);
            _primitiveTypes[(int) PrimitiveType.UInt16] = typeof(ushort);
            _primitiveTypes[(int) PrimitiveType.UInt32] = typeof(uint);
            _primitiveTypes[(int) PrimitiveType.UInt64] = typeof(ulong);
            // The Null code maps to no type.
            _primitiveTypes[(int) PrimitiveType.Null] = null;
            _primitiveTypes[(int) PrimitiveType.String] = typeof(string);
            // TypeCodes not listed here, such as Empty, Object and DBNull, keep the value 0.
            _typeCodes[(int) TypeCode.Boolean] = (byte) PrimitiveType.Boolean;
            _typeCodes[(int) TypeCode.Byte] = (byte) PrimitiveType.Byte;
            _typeCodes[(int) TypeCode.Char] = (byte) PrimitiveType.Char;
            _typeCodes[(int) TypeCode.DateTime] = (byte) PrimitiveType.DateTime;
            _typeCodes[(int) TypeCode.Decimal] = (byte) PrimitiveType.Decimal;
            _typeCodes[(int) TypeCode.Double] = (byte) PrimitiveType.Double;
            _typeCodes[(int) TypeCode.Int16] = (byte) PrimitiveType.Int16;
            _typeCodes[(int) TypeCode.Int32] = (byte) PrimitiveType.Int32;
            _typeCodes[(int) TypeCode.Int64] = (byte) PrimitiveType.Int64;
            _typeCodes[(int) TypeCode.SByte] = (byte) PrimitiveType.SByte;
            _typeCodes[(int) TypeCode.Single] = (byte) PrimitiveType.Single;
            _typeCodes[(int) TypeCode.UInt16] = (byte) PrimitiveType.UInt16;
            _typeCodes[(int) TypeCode.UInt32] = (byte) PrimitiveType.UInt32;
            _typeCodes[(int) TypeCode.UInt64] = (byte) PrimitiveType.UInt64;
            _typeCodes[(int) TypeCode.String] = (byte) PrimitiveType.String;
        }

        public static byte GetBinaryTypeCode(Type type)
        {
            // Type.GetTypeCode returns Object for TimeSpan, so TimeSpan is matched before the
            // table lookup.
            if (type == typeof(TimeSpan))
            {
                return (byte) PrimitiveType.TimeSpan;
            }
            // Example: typeof(int) gives TypeCode.Int32, whose slot holds PrimitiveType.Int32. An
            // enum gets the code of its underlying type, and a class gets Object and therefore 0.
            return _typeCodes[(int) Type.GetTypeCode(type)];
        }

        public static Type GetPrimitiveType(int code)
        {
            // There is no range check. A code outside 0 to 18 throws IndexOutOfRangeException, and
            // an unfilled slot returns null.
            return _primitiveTypes[code];
        }

        public static TypePrefix GetTypePrefix(Type type)
        {
            // The checks run in order and the first match wins. So string is claimed before the
            // serializable-primitive test, and single-dimension arrays before the assembly test.
            if (type == typeof(string))
            {
                return TypePrefix.String;
            }
            if (FormatterServices.IsSerializablePrimitive(type))
            {
                return TypePrefix.PrimitiveType;
            }
            if (type == typeof(object))
            {
                return TypePrefix.ObjectType;
            }
            // Only rank-1 arrays qualify. object[][] fails because its element type is object[],
            // not object.
            if ((type.IsArray && (type.GetArrayRank() == 1)) && (type.GetElementType() == typeof(object)))
            {
                return TypePrefix.ArrayOfObjects;
            }
            if ((type.IsArray && (type.GetArrayRank() == 1)) && (type.GetElementType() == typeof(string)))
            {
                return TypePrefix.ArrayOfStrings;
            }
            if ((type.IsArray && (type.GetArrayRank() == 1)) && FormatterServices.IsSerializablePrimitive(type.GetElementType()))
            {
                return TypePrefix.ArrayOfPrimitiveTypes;
            }
            // Example: int[,] has rank 2, so it skips all array tests, and because it is defined
            // in the core library it gets RuntimeType.
            if (type.Assembly == corlibAssembly)
            {
                return TypePrefix.RuntimeType;
            }
            string runtimeTypeName = null;
            // Types from other assemblies are RuntimeType only when
            // FormatterServices.GetRuntimeType reports a match; the out name is not used here.
            // Everything else is GenericType.
            if (FormatterServices.GetRuntimeType(type, out runtimeTypeName))
            {
                return TypePrefix.RuntimeType;
            }
            return TypePrefix.GenericType;
        }

        /// <summary>
        /// Reverses each dataSize-byte element in place across the first size bytes, for element
        /// sizes 8, 4 and 2; any other dataSize leaves the array unchanged. size must be a multiple
        /// of dataSize, or the last step can index past the end of the array. Example: dataSize 4
        /// turns bytes 01 02 03 04 into 04 03 02 01.
        /// </summary>
        public static void SwapByteOrder(byte[] byteArray, int size, int dataSize)
        {
            if (dataSize == 8)
            {
                // Swaps the outer pair first, then works inward: 0 with 7, 1 with 6, 2 with 5, 3
                // with 4.
                for (int j = 0; j < size; j += 8)
                {
                    byte swap = byteArray[j];
                    byteArray[j] = byteArray[j + 7];
                    byteArray[j + 7] = swap;
                    swap = byteArray[j + 1];
                    byteArray[j + 1] = byteArray[j + 6];
                    byteArray[j + 6] = swap;
                    swap = byteArray[j + 2];
                    byteArray[j + 2] = byteArray[j + 5];
                    byteArray[j + 5] = swap;
                    swap = byteArray[j + 3];
                    byteArray[j + 3] = byteArray[j + 4];
                    byteArray[j + 4] = swap;
                }
            }
            else if (dataSize == 4)
            {
                for (int i = 0; i < size; i += 4)
                {
                    byte swap = byteArray[i];
                    byteArray[i] = byteArray[i + 3];
                    byteArray[i + 3] = swap;
                    swap = byteArray[i + 1];
                    byteArray[i + 1] = byteArray[i + 2];
                    byteArray[i + 2] = swap;
                }
            }
            else if (dataSize == 2)
            {
                for (int k = 0; k < size; k += 2)
                {
                    byte swap = byteArray[k];
                    byteArray[k] = byteArray[k + 1];
                    byteArray[k + 1] = swap;
                }
            }
        }
    }
}
