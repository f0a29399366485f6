using System;

namespace KiteExternal
{
    /// <summary>
    /// Running CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) over the bytes written, each
    /// value little-endian. Reset starts a new checksum; Crc is the value so far.
    /// </summary>
    public class CrcCalculator
    {
        private static readonly uint[] table = MakeTable();
        private uint state = 0xFFFFFFFFu;

        public uint Crc { get { return ~state; } }

        public void Reset()
        {
            state = 0xFFFFFFFFu;
        }

        public void Write(byte value)
        {
            state = table[(state ^ value) & 0xFF] ^ (state >> 8);
        }

        public void Write(uint value)
        {
            for (int i = 0; i < 4; i++)
                Write((byte)(value >> (8 * i)));
        }

        public void Write(int value)
        {
            Write((uint)value);
        }

        public void Write(float value)
        {
            Write((uint)BitConverter.SingleToInt32Bits(value));
        }

        private static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
    }
}
