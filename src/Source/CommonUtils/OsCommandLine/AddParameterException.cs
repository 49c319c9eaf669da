/*
 * Exception that holds only the message given to its constructor.
 */
using System;

namespace CommonUtils.OsCommandLine
{
    public class AddParameterException : Exception
    {
        public AddParameterException(string message) : base(message)
        {
        }
    }
}
