using System;
using System.Collections.Generic;

namespace Dynastream.Fit
{
    /// <summary>
    /// MesgBroadcastEventArgs class
    /// </summary>
    public class MesgBroadcastEventArgs : System.EventArgs
    {
        /// <summary>
        /// Contains the data broadcast.
        /// </summary>
        public System.Collections.Generic.List<Mesg> mesgs;

        /// <summary>
        /// MesgBroadcastEventArgs default constructor.
        /// </summary>
        public MesgBroadcastEventArgs() { }
        
        /// <summary>
        /// MesgBroadcastEventArgs constructor.
        /// </summary>
        /// <param name="newMesgs">Member data</param>
        public MesgBroadcastEventArgs(System.Collections.Generic.List<Mesg> newMesgs)
        {
            mesgs = newMesgs;
        }
    }

    /// <summary>
    /// IncomingMesgEventArgs class
    /// </summary>
    public class IncomingMesgEventArgs : System.EventArgs
    {
        /// <summary>
        /// Contains the data broadcast.
        /// </summary>
        public Mesg mesg;

        /// <summary>
        /// IncomingMesgEventArgs default constructor.
        /// </summary>
        public IncomingMesgEventArgs()
        {
        }
        
        /// <summary>
        /// IncomingMesgEventArgs constructor.
        /// </summary>
        /// <param name="newMesg">Member data</param>
        public IncomingMesgEventArgs(Mesg newMesg)
        {
            // A new Mesg is built from the incoming one, so the event holds its own instance
            // rather than the caller's.
            this.mesg = new Mesg(newMesg);
        }
    }
}
