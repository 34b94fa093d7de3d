/*
 * Signals a control group argument that could not be imported; its message is the argument text.
 */
using System;

namespace Obtanix.Sat
{
    [Serializable]
    public class InvalidControlGroupException : Exception
    {
        public InvalidControlGroupException() { }

        public InvalidControlGroupException(string msg) : base(msg) { }

        public InvalidControlGroupException(string msg, Exception inner) : base(msg, inner) { }
    }
}
