// Part of the stand-ins: reads, for the Capture and Bluetooth stand-ins, the lines appended to the
// file they take their events from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Stubs
{
    /// <summary>
    /// The lines appended to a file since the last read, from the given position on.
    /// </summary>
    internal class AppendedLines
    {
        private readonly string path;
        private long position;

        public AppendedLines(string path, long position)
        {
            this.path = path;
            this.position = position;
        }

        /// <summary>
        /// Only whole lines are read; a line still being written waits for its end of line.
        /// </summary>
        public IEnumerable<string> Read()
        {
            var bytes = new byte[0];
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Seek(position, SeekOrigin.Begin);
                    bytes = new byte[Math.Max(0, stream.Length - position)];
                    Array.Resize(ref bytes, stream.Read(bytes, 0, bytes.Length));
                }
            }
            catch (IOException)
            {
            }

            int end = Array.LastIndexOf(bytes, (byte)'\n');
            if (end < 0)
                return new string[0];
            position += end + 1;
            return Encoding.UTF8.GetString(bytes, 0, end).Split('\n').Select(text => text.Trim()).Where(text => text.Length > 0);
        }
    }
}
