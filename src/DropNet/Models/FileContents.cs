/*
 * Wraps a file's contents as a raw byte array.
 */
namespace DropNet.Models
{
    public class FileContents
    {
        public byte[] Contents { get; set; }
    }
}
