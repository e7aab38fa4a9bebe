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

    internal class TypeTable
    {
       
        private static Type[] _primitiveTypes;
        private static byte[] _typeCodes;
        internal static Assembly corlibAssembly;
        internal static string corlibAssemblyName;
        
        private TypeTable()
        {
        }

        static TypeTable()
        {
            corlibAssembly = typeof(object).Assembly;
            corlibAssemblyName = typeof(object).Assembly.FullName;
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
            _primitiveTypes[(int) PrimitiveType.Null] = null;
            _primitiveTypes[(int) PrimitiveType.String] = typeof(string);
            _typeCodes[3] = 1;
            _typeCodes[6] = 2;
            _typeCodes[4] = 3;
            _typeCodes[0x10] = 13;
            _typeCodes[15] = 5;
            _typeCodes[14] = 6;
            _typeCodes[7] = 7;
            _typeCodes[9] = 8;
            _typeCodes[11] = 9;
            _typeCodes[5] = 10;
            _typeCodes[13] = 11;
            _typeCodes[8] = 14;
            _typeCodes[10] = 15;
            _typeCodes[12] = 0x10;
            _typeCodes[18] = 0x12;
        }

        public static byte GetBinaryTypeCode(Type type)
        {
            if (type == typeof(TimeSpan))
            {
                return 12;
            }
            return _typeCodes[(int) Type.GetTypeCode(type)];
        }

        public static Type GetPrimitiveType(int code)
        {
            return _primitiveTypes[code];
        }

        public static TypePrefix GetTypePrefix(Type type)
        {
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
            if (type.Assembly == corlibAssembly)
            {
                return TypePrefix.RuntimeType;
            }
            string str2 = null;
            if (FormatterServices.GetRuntimeType(type, out str2))
            {
                return TypePrefix.RuntimeType;
            }
            return TypePrefix.GenericType;
        }

        public static void SwapByteOrder(byte[] byteArray, int size, int dataSize)
        {
            if (dataSize == 8)
            {
                for (int j = 0; j < size; j += 8)
                {
                    byte num1 = byteArray[j];
                    byteArray[j] = byteArray[j + 7];
                    byteArray[j + 7] = num1;
                    num1 = byteArray[j + 1];
                    byteArray[j + 1] = byteArray[j + 6];
                    byteArray[j + 6] = num1;
                    num1 = byteArray[j + 2];
                    byteArray[j + 2] = byteArray[j + 5];
                    byteArray[j + 5] = num1;
                    num1 = byteArray[j + 3];
                    byteArray[j + 3] = byteArray[j + 4];
                    byteArray[j + 4] = num1;
                }
            }
            else if (dataSize == 4)
            {
                for (int i = 0; i < size; i += 4)
                {
                    byte num = byteArray[i];
                    byteArray[i] = byteArray[i + 3];
                    byteArray[i + 3] = num;
                    num = byteArray[i + 1];
                    byteArray[i + 1] = byteArray[i + 2];
                    byteArray[i + 2] = num;
                }
            }
            else if (dataSize == 2)
            {
                for (int k = 0; k < size; k += 2)
                {
                    byte num2 = byteArray[k];
                    byteArray[k] = byteArray[k + 1];
                    byteArray[k + 1] = num2;
                }
            }
        }
    }
}
