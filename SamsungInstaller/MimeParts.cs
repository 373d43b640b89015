/*
 * Abstract base for one multipart body part: its name, its boundary, its header values, and a way
 * to copy its content to a stream.
 */
using System.IO;

namespace SamsungInstaller
{
    abstract class MimeParts
    {
        public string Name { get; set; }
        public string Boundary { get; set; }

        public abstract string ContentDisposition { get; }
        public abstract string ContentType { get; }
        public abstract void CopyTo(Stream stream);
    }
}
