using System;

namespace Dynastream.Fit
{
    /// <summary>
    /// A FIT message, known by its name and global message number.
    /// </summary>
    public class Mesg
    {
        /// <summary>
        /// Name of the message
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Global message number
        /// </summary>
        public ushort Num { get; set; }

        /// <summary>
        /// Mesg constructor
        /// </summary>
        /// <param name="name">Name of the message</param>
        /// <param name="num">Global message number</param>
        public Mesg(string name, ushort num)
        {
            Name = name;
            Num = num;
        }

        /// <summary>
        /// Copy constructor: a new instance with the values of another message
        /// </summary>
        /// <param name="mesg">The message to copy</param>
        public Mesg(Mesg mesg)
            : this(mesg.Name, mesg.Num)
        {
        }
    }
}
