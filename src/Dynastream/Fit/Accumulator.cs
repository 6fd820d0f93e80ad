using System;
using System.Collections.Generic;

namespace Dynastream.Fit
{
    /// <summary>
    /// Class used to accumulate a value. This class accumulates dynastream raw field values. 
    /// Main used to accumlate component field values.
    /// </summary>
    /// <seealso cref='Mesg'/>
    public class Accumulator
    {
        /// <summary>
        /// Holds one entry per (mesgNum, destFieldNum) pair. Entries are found by linear search and
        /// created on first use.
        /// </summary>
        private List<AccumulatedField> accumulatedFields;

        /// <summary>
        /// Accumulator constructor
        /// </summary>
        public Accumulator()
        {
            accumulatedFields = new List<AccumulatedField>();
        }
            
        /// <summary>
        /// Enable you to set the accumulator value for a specific message and field number
        /// </summary>
        /// <param name="mesgNum">Message number of field to set</param>
        /// <param name="destFieldNum">Field number of field to set</param>
        /// <param name="value">The value to be set</param>
        public void Set(int mesgNum, int destFieldNum, long value)
        {
            AccumulatedField accumulatedField = null;

            int i = 0;
            for(; i < accumulatedFields.Count; i++)
            {
                accumulatedField = accumulatedFields[i];
                if(accumulatedField.mesgNum == mesgNum && accumulatedField.destFieldNum == destFieldNum)
                    break;
            }

            // The loop ran to the end without a match. The variable still holds the last entry, so
            // it must be replaced.
            if(i == accumulatedFields.Count)
            {
                accumulatedField = new AccumulatedField(mesgNum, destFieldNum);
                accumulatedFields.Add(accumulatedField);
            }
            
            accumulatedField.Set(value);
        }

        /// <summary>
        /// Accumulate the value base on new value and the prior value. 
        /// </summary>
        /// <param name="mesgNum">Message number corresponding to the field</param>
        /// <param name="destFieldNum">Field number corresponding to the field</param>
        /// <param name="value">Current value of the field</param>
        /// <param name="bits">Specifies how many bits to use to determine the max value of the accumulation</param>
        public long Accumulate(int mesgNum, int destFieldNum, long value, int bits)
        {
            AccumulatedField accumulatedField = null;

            int i = 0;
            for(; i < accumulatedFields.Count; i++)
            {
                accumulatedField = accumulatedFields[i];
                if(accumulatedField.mesgNum == mesgNum && accumulatedField.destFieldNum == destFieldNum)
                    break;
            }

            if(i == accumulatedFields.Count)
            {
                accumulatedField = new AccumulatedField(mesgNum, destFieldNum);
                accumulatedFields.Add(accumulatedField);
            }

            return accumulatedField.Accumulate(value, bits); 
        }
    }
}
