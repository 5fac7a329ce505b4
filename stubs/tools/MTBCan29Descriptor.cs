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

        private static object Decode(byte[] raw)
        {
            if (raw == null || raw.Length < 4)
            {
                return null;
            }
            Type type;
            switch (raw[3])
            {
                case 0x01:
                    type = typeof(string);
                    break;
                case 0x02:
                    type = typeof(sbyte);
                    break;
                case 0x03:
                    type = typeof(byte);
                    break;
                case 0x04:
                    type = typeof(short);
                    break;
                case 0x05:
                    type = typeof(ushort);
                    break;
                case 0x06:
                    type = typeof(int);
                    break;
                case 0x07:
                    type = typeof(uint);
                    break;
                case 0x10:
                    type = typeof(float);
                    break;
                case 0x11:
                    type = typeof(double);
                    break;
                default:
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
