namespace PELTELOR.ElreVia.DeviceEditorCIP
{
    /// <summary>
    /// Copies bit fields in CIP order: the least significant bit of each byte first.
    /// </summary>
    public static class PrmDataUtil
    {
        /// <summary>
        /// Writes bitSize bits of value into data from bitOffset on. Bits that value lacks are
        /// written as zero; bits outside data are left out.
        /// </summary>
        public static void SetValue(byte[] data, int bitOffset, byte[] value, int bitSize)
        {
            for (int i = 0; i < bitSize; i++)
            {
                int target = bitOffset + i;
                if (target / 8 >= data.Length)
                {
                    break;
                }
                bool set = i / 8 < value.Length && (value[i / 8] & (1 << (i % 8))) != 0;
                data[target / 8] = (byte)(set ? data[target / 8] | (1 << (target % 8)) : data[target / 8] & ~(1 << (target % 8)));
            }
        }

        /// <summary>
        /// Reads bitSize bits of data from bitOffset on into whole bytes. Bits outside data are
        /// read as zero.
        /// </summary>
        public static byte[] GetValue(byte[] data, int bitOffset, int bitSize)
        {
            byte[] value = new byte[(bitSize + 7) / 8];
            for (int i = 0; i < bitSize; i++)
            {
                int source = bitOffset + i;
                if (source / 8 < data.Length && (data[source / 8] & (1 << (source % 8))) != 0)
                {
                    value[i / 8] |= (byte)(1 << (i % 8));
                }
            }
            return value;
        }
    }
}
