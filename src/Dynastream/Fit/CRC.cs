using System;

namespace Dynastream.Fit
{
    /// <summary>
    /// Contains static methods for calculating the 16-bit CRC
    /// </summary>
    public static class CRC
    {
        /// <summary>
        /// Sixteen-entry table indexed by a 4-bit value. Each byte is folded in as two nibbles, low
        /// nibble first.
        /// </summary>
        private static ushort[] crcTable = {0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401,
                                            0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400};

        /// <summary>
        /// Calculate the CRC on a byte
        /// </summary>
        /// <param name="crc">Current CRC value</param>
        /// <param name="data">Byte to perform the calculation on</param>
        /// <returns>The updated CRC</returns>
        public static ushort Get16(ushort crc, byte data)
        {
            ushort tmp;

            /* compute checksum of lower four bits of byte */
            tmp = crcTable[crc & 0xF];
            // Masking keeps only 12 bits, so the top nibble is zero before the XOR.
            crc = (ushort)((crc >> 4) & 0x0FFF);
            crc = (ushort)(crc ^ tmp ^ crcTable[data & 0xF]);

            /* now compute checksum of upper four bits of byte */
            tmp = crcTable[crc & 0xF];
            crc = (ushort)((crc >> 4) & 0x0FFF);
            crc = (ushort)(crc ^ tmp ^ crcTable[data >> 4 & 0xF]);

            
            return crc;
        }
        
        /// <summary>
        /// Calculate the CRC over a block of data.
        /// </summary>
        /// <param name="dataBlock">Block of bytes to perform the calculation on.</param>
        /// <param name="size">Calculate the CRC on the first size bytes.</param>
        /// <returns>The updated CRC.</returns>
        public static ushort Calc16(byte[] dataBlock, int size)
        {
            ushort crc = 0;
            
            for (int i = 0; i < size; i++)
            {
                crc = Get16(crc, dataBlock[i]);
            }
            
            return crc;
        }
    }
}
