/*
 * An ApplicationException subtype that carries only a message.
 */
using System;

namespace SnapDb.Model
{
    internal class PageCorruptionException : ApplicationException
    {
        public PageCorruptionException(string message) : base(message)
        {
        }
    }
}
