/*
 * Exception carrying a message meant for the user, optionally wrapping the cause.
 */
using System;

namespace SoldaTec
{
    internal sealed class StarterException : Exception
    {
        public StarterException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
