/*
 * Loads a whole file into memory along with its name and last write time, in serializable objects,
 * so the content can be passed around as a value. The text variant keeps a string. The binary
 * variant keeps a byte array that can be written back out with the original timestamp or read as a
 * stream.
 */
using System;
using System.IO;

namespace DRARITEC
{
    /// <summary>
    /// Base class for file transfer among backend components
    /// </summary>
    [Serializable]
    public class FileTransfer
    {
        /// <summary>
        /// Set by the derived constructors from the path they were given.
        /// </summary>
        protected string file_name;
        protected DateTime file_date;

        public string FileName { get { return file_name; } }
        public DateTime FileDate { get { return file_date; } }
    }

    /// <summary>
    /// Structure for storing loaded text files
    /// </summary>
    [Serializable]
    public class TextFileTransfer: FileTransfer
    {
        string content;
        public string Content{ get{ return content;}}
        
        public TextFileTransfer( string file_name )
        {
            this.file_name = file_name;
            using(StreamReader r = new StreamReader(file_name))
                this.content = r.ReadToEnd();
			// The timestamp is read after the content, from the same path.
			file_date = File.GetLastWriteTime(file_name);
        }
    }
    

    /// <summary>
    /// Structure for storing binary file transfer messages
    /// </summary>
    [Serializable]
    public class BinFileTransfer: FileTransfer
    {
        byte[] content;
        public byte[] Content{ get{ return content;}}

		public BinFileTransfer( string file_name )
        {
            this.file_name = file_name;
            using(FileStream r = new FileStream(file_name, FileMode.Open))
            {
                // The buffer is sized from the stream length cast to int and filled by a single
                // Read call.
                content = new byte[r.Length];
                r.Read(content, 0, (int)r.Length);
            }
			file_date = File.GetLastWriteTime(file_name);
        }

        public void SaveToFile(string file_name)
        {
            using(FileStream w = new FileStream(file_name, FileMode.Create))
                w.Write(content, 0, content.Length);
            // Copies the source file's last write time onto the new file, so a save keeps the
            // original date.
            File.SetLastWriteTime(file_name, FileDate);
        }

        public Stream GetStream() {
            // Each call returns a new stream over the same array, so writes through it change
            // Content.
            return new MemoryStream(Content);
        }
    }
}
