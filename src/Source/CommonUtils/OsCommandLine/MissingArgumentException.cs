/*
 * Exception that carries only a caller's message and adds no members.
 */
using System;

namespace CommonUtils.OsCommandLine
{
    public class MissingArgumentException : Exception
    {
        public MissingArgumentException(string message) : base(message)
        {
        }
    }
}
