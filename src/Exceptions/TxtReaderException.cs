/*
 * Two exception types: a base type derived from Exception, and EpubParseException derived from it.
 * Each has a parameterless constructor and a message constructor that pass straight to the base.
 */
using System;
namespace TXTReader
{
    public class TxtReaderException : Exception
    {
        public TxtReaderException() : base() { }
        public TxtReaderException(string message) : base(message) { }
    }

    public class EpubParseException : TxtReaderException
    {
        public EpubParseException() : base() { }
        public EpubParseException(string message):base(message) { }
    }
}
