using System.IO;

namespace ID3
{
    /// <summary>
    /// The library's file stream. It opens the named file for reading only, so a read-only file
    /// loads too.
    /// </summary>
    public class TagStream : FileStream
    {
        public TagStream(string path, FileMode mode) : base(path, mode, FileAccess.Read)
        {
        }
    }
}
