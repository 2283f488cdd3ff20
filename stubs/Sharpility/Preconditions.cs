// Stand-in for Sharpility's Preconditions, written for the REST modules' argument checks.
using System;

namespace Sharpility.Base
{
    public static class Preconditions
    {
        /// <summary>
        /// Throws with the caller's message when the value is null; the message is the exception's whole text.
        /// </summary>
        public static void IsNotNull(object value, string message)
        {
            if (value == null)
            {
                throw new ArgumentNullException(null, message);
            }
        }
    }
}
