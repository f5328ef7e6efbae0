/*
 * Exception type for Dropbox errors that carries only a message.
 */
using System;

namespace DropNet.Exceptions
{
    public class DropboxException : Exception
    {
        public DropboxException(string message) : base(message) { }
    }
}
