using System;

namespace Dynastream.Fit
{
    /// <summary>
    /// Accumulated value of one field of one message. Holds the running total and the last raw
    /// value so that a raw counter that rolls over keeps counting forward.
    /// </summary>
    /// <seealso cref='Accumulator'/>
    public class AccumulatedField
    {
        /// <summary>
        /// Message number of the accumulated field
        /// </summary>
        public int mesgNum;

        /// <summary>
        /// Field number the accumulated value is written to
        /// </summary>
        public int destFieldNum;

        private long lastValue;
        private long accumulatedValue;

        /// <summary>
        /// AccumulatedField constructor
        /// </summary>
        /// <param name="mesgNum">Message number of the field</param>
        /// <param name="destFieldNum">Field number of the field</param>
        public AccumulatedField(int mesgNum, int destFieldNum)
        {
            this.mesgNum = mesgNum;
            this.destFieldNum = destFieldNum;
        }

        /// <summary>
        /// Sets both the accumulated value and the last raw value
        /// </summary>
        /// <param name="value">The value to be set</param>
        public void Set(long value)
        {
            accumulatedValue = value;
            lastValue = value;
        }

        /// <summary>
        /// Adds the change since the last raw value, taken modulo 2^bits, so an 8-bit count going
        /// from 250 to 3 adds 9.
        /// </summary>
        /// <param name="value">Current raw value of the field</param>
        /// <param name="bits">Width of the raw value in bits</param>
        /// <returns>The accumulated value</returns>
        public long Accumulate(long value, int bits)
        {
            long mask = (1L << bits) - 1;
            accumulatedValue += (value - lastValue) & mask;
            lastValue = value;
            return accumulatedValue;
        }
    }
}
