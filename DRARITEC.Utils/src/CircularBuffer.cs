/*
 * Keeps bytes in a fixed-size ring. Writes append after the stored bytes, and reads take the
 * oldest bytes first, wrapping at the end of the array. Both are all-or-nothing: a write that
 * would overflow, or a read larger than the stored count, returns 0 and changes nothing. One lock
 * serialises Write, Read and Clear.
 */
using System;

namespace DRARITEC
{
    public class CircularBuffer
    {
        private int buffer_size;
        private byte[] buffer;
        private int buffer_count;
        /// <summary>
        /// Index of the oldest unread byte; the next write starts at (buffer_pos + buffer_count)
        /// mod buffer_size.
        /// </summary>
        private int buffer_pos;
        private object buffer_lock = new object();

        public CircularBuffer(int size)
        {
            buffer_size = size;
            buffer = new byte[buffer_size];
            buffer_count = 0;
            buffer_pos = 0;
        }

        public int Size
        {
            get
            {
                return buffer_size;
            }
        }

        public int Count
        {
            get
            {
                return buffer_count;
            }
        }

        public int Write(byte[] write_buffer, int offset, int size)
        {
            lock (buffer_lock)
            {
                if ((buffer_count + size) > buffer_size)
                {
                    return 0;
                }

                // With size 8, pos 6 and count 1, a 4-byte write starts at 7, copies 1 byte to the
                // end and the other 3 to index 0.
                int write_pos = (buffer_pos + buffer_count) % buffer_size;
                if ((write_pos + size) > buffer_size)
                {
                    int rest = buffer_size - write_pos;
                    Buffer.BlockCopy(write_buffer, offset, buffer, write_pos, rest);
                    Buffer.BlockCopy(write_buffer, offset + rest, buffer, 0, size - rest);
                }
                else
                {
                    Buffer.BlockCopy(write_buffer, offset, buffer, write_pos, size);
                }
                buffer_count += size;
                return size;
            }
        }

        public int Read(byte[] read_buffer, int offset, int size)
        {
            lock (buffer_lock)
            {
                if (size > buffer_count)
                {
                    return 0;
                }

                if ((buffer_pos + size) > buffer_size)
                {
                    int rest = buffer_size - buffer_pos;
                    Buffer.BlockCopy(buffer, buffer_pos, read_buffer, offset, rest);
                    Buffer.BlockCopy(buffer, 0, read_buffer, offset + rest, size - rest);
                    // After a wrapped read, the oldest remaining byte is the one just past the
                    // bytes taken from the start of the array.
                    buffer_pos = size - rest;
                }
                else
                {
                    Buffer.BlockCopy(buffer, buffer_pos, read_buffer, offset, size);
                    buffer_pos += size;
                }
                buffer_count -= size;
                return size;
            }
        }

        public void Clear()
        {
            lock (buffer_lock)
            {
                // The bytes are not zeroed; resetting the position and count is enough, because
                // later reads only see bytes that were written after this point.
                buffer_pos = buffer_count = 0;
            }
        }
    }
}
