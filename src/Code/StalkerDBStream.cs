/*
 * Exposes a read-only, seekable window of a file: size bytes starting at a byte offset. Positions
 * are counted from the window start, and each seek moves the file to offset plus position. Reads
 * are capped so they stop at the window end. The stream opens the file itself and disposes it.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Stalker_Mod_Manager
{
    public class StalkerDBStream : Stream
    {
        readonly FileStream _in;
        readonly long _offset, _length;
        /// <summary>
        /// Position relative to the window start; Seek clamps it to 0 through _length, and Read
        /// only adds bytes within the window.
        /// </summary>
        long _position;
        
        public StalkerDBStream(string filePath, int offset, int size)
        {
            if (offset < 0) throw new ArgumentOutOfRangeException("Offset must be non-negative.");
            if (size < 0) throw new ArgumentOutOfRangeException("Size must be non-negative.");

            _offset = offset;
            _length = size;
            _position = 0;

            _in = File.OpenRead(filePath);
            // Places the file at the window start so that stream position 0 maps to file byte
            // offset.
            _in.Seek(offset, SeekOrigin.Begin);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            Debug.Assert(_position <= _length);

            // Reads the lesser of count and the bytes left in the window: with length 100,
            // position 90 and count 32, only 10 are read, and at the end 0 is returned.
            int toRead = _length - _position >= count ? count : (int)(_length - _position);
            int read = _in.Read(buffer, offset, toRead);
            
            _position += read;
            
            return read;
        }



        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Writing is not supported.");
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void Flush()
        {
           _in.Flush();
        }

        public override long Length
        {
            get { return _length; }
        }

        public override long Position
        {
            get
            {
                return _position;
            }
            set
            {
                 Seek(value, SeekOrigin.Begin);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Begin) _position = offset;
            else if (origin == SeekOrigin.Current) _position = _position + offset;
            else if (origin == SeekOrigin.End) _position = _length + offset;
            else throw new Nemerle.Core.MatchFailureException();

            // Out-of-range targets are clamped, not rejected: with offset 500 and length 100,
            // Seek(-10, End) gives position 90 and moves the file to byte 590.
            if (_position < 0) _position = 0;
            if (_position > _length) _position = _length;
            _in.Seek(_offset + _position, SeekOrigin.Begin);

            return _position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("Writing is not supported.");
        }

        protected override void Dispose(bool disposing)
        {
            _in.Dispose();
        }
    }
}
