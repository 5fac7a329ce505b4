// Stand-in for the host's CAN29 descriptor entry: one descriptor as the stand sends it,
// raw layout [addrLo addrHi index type value...].
using System;
using System.Globalization;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCan29Descriptor
    {
        public MTBCan29Descriptor(byte[] raw)
        {
            Value = Decode(raw);
        }

        /// <summary>
        /// The value decoded by its type code; null when the descriptor holds none (type 0).
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// The value as text; empty when the descriptor holds none.
        /// </summary>
        public string StringVal
        {
            get
            {
                return Value == null ? string.Empty : Convert.ToString(Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The CAN29 data types by their type code: 0x01 string, 0x02 sbyte, 0x03 byte, 0x04 short,
        /// 0x05 ushort, 0x06 int, 0x07 uint, 0x10 float, 0x11 double.
        /// </summary>
        private static readonly Type[] Types = { typeof(string), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(float), typeof(double) };
        private static readonly byte[] TypeCodes = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x10, 0x11 };

        /// <summary>
        /// The type of a type code; null for 0 (no value) and unknown codes.
        /// </summary>
        public static Type TypeOf(byte code)
        {
            int i = Array.IndexOf(TypeCodes, code);
            return i >= 0 ? Types[i] : null;
        }

        /// <summary>
        /// The type code of a type; 0 for a type CAN29 has no code for.
        /// </summary>
        public static byte TypeCode(Type type)
        {
            int i = Array.IndexOf(Types, type);
            return i >= 0 ? TypeCodes[i] : (byte)0;
        }

        private static object Decode(byte[] raw)
        {
            if (raw == null || raw.Length < 4)
            {
                return null;
            }
            Type type = TypeOf(raw[3]);
            if (type == null)
            {
                return null;
            }
            try
            {
                return MTBTool.ConvertCan29Data(raw, 4, type);
            }
            catch (IndexOutOfRangeException)
            {
                // shorter than its type says: no value
                return null;
            }
        }
    }
}
