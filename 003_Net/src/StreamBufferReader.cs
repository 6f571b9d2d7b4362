/*
 * Reads a stream into Bytes, either whole or up to the first blank line. Without findBoundary it
 * makes one Read of stream.Length bytes. With findBoundary, reads start at 4096 bytes and double
 * each round. They stop once a line feed is followed by an optional carriage return and another
 * line feed, or once the buffer reaches 0x200000 bytes (2 MiB).
 */
using System;
using System.Linq;
using System.IO;
using JalvaRia.Net.Data;

class StreamBufferReader
{
    public byte[] Bytes
    {
        get
        {
            return bytes;
        }
    }

    public bool IsComplete
    {
        get
        {
            return boundaryFound;
        }
    }

    private void SetBytes(byte[] bytes)
    {
        this.bytes = bytes;
    }

    public bool ReadFromStream(Stream stream, bool findBoundary = false)
    {
        bool eof = false;

        BytesReader buffer = new BytesReader();
        BytesReader contentReader = null;
        int readSize = findBoundary ? 4096 : (int)stream.Length;
        while (!eof)
        {
            byte[] readBytes = new byte[readSize];
            int len = stream.Read(readBytes, 0, readBytes.Length);
            if (len == 0)
            {
                eof = true;
                break;
            }
            readSize *= 2;
            buffer.Append(readBytes, 0, len);
            
            if (!findBoundary) {
                eof = true;
                break;
            }
            contentReader = buffer.Copy();
            // After each line feed, a following CR LF or a bare LF marks a blank line and leaves
            // contentReader just past it. Otherwise IndexOf eventually gives null and reading
            // continues.
            while ((contentReader = contentReader.IndexOf('\n')) != null)
            {
                buffer = contentReader.Copy();
                contentReader++;
                if (contentReader.Value == 13)
                {
                    contentReader++;
                }
                if (contentReader.Value == 10)
                {
                    contentReader++;
                    break;
                }
            }
            if (buffer.BufferLength >= 0x200000)
            {
                eof = stream.Position == stream.Length;
                break;
            }
            if (contentReader != null)
            {
                break;
            }
        }
        buffer.Seek(0, SeekOrigin.Begin);
        // When a blank line was found, returns false with the bytes up to its end. Otherwise
        // returns true with everything read.
        if (contentReader != null)
        {
            eof = false;

            byte[] lineBytes = new byte[contentReader - buffer];
            buffer.Read(lineBytes, 0, lineBytes.Length);
            this.SetBytes(lineBytes);
            return eof;
        }

        eof = true;

        SetBytes(buffer.PeekToEnd());
        return eof;
    }

    private byte[] bytes = new byte[0];

    private bool boundaryFound = false;
}
