/*
 * Checks the FIT helper classes directly, with no engine involved: a CRC check, separate rolling
 * totals, reading in both byte orders, and copying messages into event arguments.
 */
using System.IO;
using System.Text;
using Dynastream.Fit;
using Dynastream.Utility;
using Xunit;

namespace Game.Tests
{
    public class FitTests
    {
        [Fact]
        public void Crc16OfCheckString()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");

            Assert.Equal(0xBB3D, CRC.Calc16(data, data.Length));
            // The asserts expect only the first length bytes to be read, so a four-byte prefix
            // gives the same CRC as the four-byte string alone.
            Assert.Equal(CRC.Calc16(data, 4), CRC.Calc16(Encoding.ASCII.GetBytes("1234"), 4));
        }

        [Fact]
        public void AccumulatorKeepsSeparateRollingTotals()
        {
            Accumulator accumulator = new Accumulator();
            accumulator.Set(20, 1, 250);
            accumulator.Set(20, 2, 1000);

            // The asserts expect a wrap at the bit width: 250 then raw 3 in 8 bits gives 256 + 3 =
            // 259, then raw 13 gives 256 + 13 = 269, while field 2 and message 21 keep totals of
            // their own.
            Assert.Equal(259, accumulator.Accumulate(20, 1, 3, 8));
            Assert.Equal(1010, accumulator.Accumulate(20, 2, 1010, 16));
            Assert.Equal(269, accumulator.Accumulate(20, 1, 13, 8));
            Assert.Equal(5, accumulator.Accumulate(21, 1, 5, 8));
        }

        [Fact]
        public void EndianReaderReadsBothByteOrders()
        {
            byte[] bytes = { 0x01, 0x02, 0x01, 0x02, 0x03, 0x04, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x3F, 0x80, 0x00, 0x00 };

            using EndianBinaryReader big = new EndianBinaryReader(new MemoryStream(bytes), true);
            Assert.Equal(0x0102, big.ReadUInt16());
            Assert.Equal(0x01020304, big.ReadInt32());
            Assert.Equal(0x0102030405060708, big.ReadInt64());
            // The last four bytes, 3F 80 00 00, are the IEEE 754 single-precision encoding of 1.
            Assert.Equal(1f, big.ReadSingle());

            using EndianBinaryReader little = new EndianBinaryReader(new MemoryStream(bytes), false);
            Assert.Equal(0x0201, little.ReadInt16());
            Assert.Equal(0x04030201u, little.ReadUInt32());
            Assert.Equal(0x0807060504030201ul, little.ReadUInt64());
            // The little-endian reader has consumed 14 bytes, so switching order mid-stream reads
            // those same last four bytes as big-endian.
            little.IsBigEndian = true;
            Assert.Equal(1f, little.ReadSingle());
        }

        [Fact]
        public void IncomingMesgEventArgsHoldsItsOwnCopy()
        {
            Mesg mesg = new Mesg("record", 20);

            IncomingMesgEventArgs args = new IncomingMesgEventArgs(mesg);

            Assert.NotSame(mesg, args.mesg);
            Assert.Equal("record", args.mesg.Name);
            Assert.Equal(20, args.mesg.Num);
        }
    }
}
