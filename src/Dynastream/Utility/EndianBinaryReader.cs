using System;
using System.IO;
using System.Text;

namespace Dynastream.Utility
{
    /// <summary>
    /// BinaryReader always reads little-endian. These overrides reverse multi-byte values when
    /// IsBigEndian is set. Single bytes, chars and strings are unaffected.
    /// </summary>
    public class EndianBinaryReader : BinaryReader
    {
        /// <summary>
        /// Allows reading of data in big endian mode
        ///</summary>
        private bool isBigEndian;

        /// <summary>
        /// Specifies if the stream is in big endian mode or little endian mode
        /// when reading in .NET datatypes.
        /// </summary>
        public bool IsBigEndian
        {
            get
            {
                return isBigEndian;
            }
            // Changing the flag affects only reads made after it, so one stream can mix byte
            // orders.
            set
            {
                this.isBigEndian = value;
            }
        }

        /// <summary>
        /// Create an instance of the EndianBinaryReader class
        /// </summary>
        /// <param name="input">The input stream to read from</param>
        /// <param name="encoding">The encoding format for data within the stream</param>
        /// <param name="isBigEndian">Allows reading of data in big endian mode</param>
        public EndianBinaryReader(Stream input, Encoding encoding, bool isBigEndian)
            : base(input, encoding)
        {
            this.isBigEndian = isBigEndian;
        }

        /// <summary>
        /// Create an instance of the EndianBinaryReader class
        /// </summary>
        /// <param name="input">The input stream to read from</param>
        /// <param name="isBigEndian">Allows reading of data in big endian mode</param>
        public EndianBinaryReader(Stream input, bool isBigEndian)
            : this(input, Encoding.UTF8, isBigEndian)
        {
        }

        /// <summary>
        /// Reads a 2-byte signed integer from the current stream 
        /// using the selected endianness and advances the position of the stream by two bytes.
        /// </summary>
        ///<returns>An Int16</returns> 
        public override Int16 ReadInt16()
        {
            if (!IsBigEndian)
                return base.ReadInt16();

            // The bytes are read raw from the stream, which throws at its end, then reversed into
            // the order BitConverter expects on a little-endian host. For example, big-endian 0x01
            // 0x02 becomes 0x02 0x01, which decodes as 0x0102 = 258.
            byte[] bytes = new byte[2];
            BaseStream.ReadExactly(bytes, 0, 2);
            Array.Reverse(bytes);
            return BitConverter.ToInt16(bytes, 0);
        }

        /// <summary>
        /// Reads a 2-byte unsigned integer from the current stream 
        /// using the selected endianness and advances the position of the stream by two bytes.
        /// </summary>
        ///<returns>An UInt16</returns> 
        public override UInt16 ReadUInt16()
        {
            if (!IsBigEndian)
                return base.ReadUInt16();

            byte[] bytes = new byte[2];
            BaseStream.ReadExactly(bytes, 0, 2);
            Array.Reverse(bytes);
            return BitConverter.ToUInt16(bytes, 0);
        }

        /// <summary>
        /// Reads a 4-byte signed integer from the current stream 
        /// using the selected endianness and advances the position of the stream by four bytes.
        /// </summary>
        ///<returns>An Int32</returns> 
        public override Int32 ReadInt32()
        {
            if (!IsBigEndian)
                return base.ReadInt32();

            byte[] bytes = new byte[4];
            BaseStream.ReadExactly(bytes, 0, 4);
            Array.Reverse(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Reads a 4-byte unsigned integer from the current stream 
        /// using the selected endianness and advances the position of the stream by four bytes.
        /// </summary>
        ///<returns>An UInt32</returns>
        public override UInt32 ReadUInt32()
        {
            if (!IsBigEndian)
                return base.ReadUInt32();

            byte[] bytes = new byte[4];
            BaseStream.ReadExactly(bytes, 0, 4);
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Reads a 8-byte signed integer from the current stream 
        /// using the selected endianness and advances the position of the stream by eight bytes.
        /// </summary>
        ///<returns>An Int64</returns> 
        public override Int64 ReadInt64()
        {
            if (!IsBigEndian)
                return base.ReadInt64();

            byte[] bytes = new byte[8];
            BaseStream.ReadExactly(bytes, 0, 8);
            Array.Reverse(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        /// <summary>
        /// Reads a 8-byte unsigned integer from the current stream 
        /// using the selected endianness and advances the position of the stream by eight bytes.
        /// </summary>
        ///<returns>An UInt64</returns> 
        public override UInt64 ReadUInt64()
        {
            if (!IsBigEndian)
                return base.ReadUInt64();

            byte[] bytes = new byte[8];
            BaseStream.ReadExactly(bytes, 0, 8);
            Array.Reverse(bytes);
            return BitConverter.ToUInt64(bytes, 0);
        }

        /// <summary>
        /// Reads a 4-byte floating point value from the current stream and advances 
        /// the current position of the stream by four bytes using the selected endianness.
        /// </summary>
        ///<returns>An Single(float)</returns>
        public override Single ReadSingle()
        {
            if (!IsBigEndian)
                return base.ReadSingle();

            // Floating-point values use the same reversal on their IEEE 754 bytes.
            byte[] bytes = new byte[4];
            BaseStream.ReadExactly(bytes, 0, 4);
            Array.Reverse(bytes);
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// Reads an 8-byte floating point value from the current stream and advances 
        /// the current position of the stream by eight bytes using the selected endianness.
        /// </summary>
        ///<returns>An double</returns>
        public override double ReadDouble()
        {
            if (!IsBigEndian)
                return base.ReadDouble();

            byte[] bytes = new byte[8];
            BaseStream.ReadExactly(bytes, 0, 8);
            Array.Reverse(bytes);
            return BitConverter.ToDouble(bytes, 0);
        }
    }
}
