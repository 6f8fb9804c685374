using System;
using System.IO;
using System.Text;

namespace Pegasus.Backend.Services.DaemonService
{
    /// <summary>
    /// Messages are a two-byte big-endian length followed by that many UTF-16 bytes, e.g. "ab" is
    /// 00 04 then four bytes.
    /// </summary>
    public class StreamString: IDisposable
    {
        #region Private fields

        private readonly Stream _ioStream;
        private readonly UnicodeEncoding _streamEncoding;

        #endregion

        #region Constructors

        public StreamString(Stream ioStream)
        {
            _ioStream = ioStream;
            _streamEncoding = new UnicodeEncoding();
        }

        #endregion

        #region Public methods

        public string ReadString()
        {
            // At end of stream ReadByte returns -1, making len negative.
            int len = _ioStream.ReadByte() * 256;
            len += _ioStream.ReadByte();
            if (len < 0)
            {
                throw new EndOfStreamException();
            }
            var inBuffer = new byte[len];
            // A single Read may return fewer than len bytes, so read until all have come.
            var read = 0;
            while (read < len)
            {
                var count = _ioStream.Read(inBuffer, read, len - read);
                if (count == 0)
                {
                    throw new EndOfStreamException();
                }
                read += count;
            }

            return _streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = _streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Longer payloads are cut to 65534 bytes, a whole number of UTF-16 code units; the
            // return value counts the bytes written.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue - 1;
            }
            _ioStream.WriteByte((byte)(len / 256));
            _ioStream.WriteByte((byte)(len & 255));
            _ioStream.Write(outBuffer, 0, len);
            _ioStream.Flush();

            return len + 2;
        }

        /// <summary>
        /// Disposes the wrapped stream, so the pipe is closed when this wrapper is.
        /// </summary>
        public void Dispose()
        {
            _ioStream?.Dispose();
        }

        #endregion
    }
}
