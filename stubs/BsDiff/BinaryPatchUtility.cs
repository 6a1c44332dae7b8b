// Stand-in for the BsDiff library, which no registry here serves: applies BSDIFF40 patches
// as made by Debian's bsdiff tool.
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;

namespace BsDiff
{
    /// <summary>
    /// Applies a BSDIFF40 patch: a 32-byte header, then the bzip2'd control, diff and extra blocks
    /// </summary>
    public static class BinaryPatchUtility
    {
        private const int HeaderSize = 32;
        private const int BufferSize = 65536;

        /// <summary>
        /// Null streams, an input that cannot read or seek and an output that cannot write are not
        /// checked in this stub, unlike BsDiff, which throws ArgumentNullException or
        /// ArgumentException before reading the patch.
        /// </summary>
        public static void Apply(Stream input, Func<Stream> openPatchStream, Stream output)
        {
            byte[] header = new byte[HeaderSize];
            using (Stream patch = openPatchStream())
                ReadExactly(patch, header, HeaderSize);
            // A missing signature, a negative header length or a control triple that overruns the
            // new file throws InvalidDataException in this stub, unlike BsDiff, which throws
            // InvalidOperationException for a corrupt patch.
            if (Encoding.ASCII.GetString(header, 0, 8) != "BSDIFF40")
                throw new InvalidDataException("Corrupt patch: no BSDIFF40 header.");
            long controlLength = ReadInt64(header, 8);
            long diffLength = ReadInt64(header, 16);
            long newSize = ReadInt64(header, 24);
            if (controlLength < 0 || diffLength < 0 || newSize < 0)
                throw new InvalidDataException("Corrupt patch: bad header.");

            using (Stream control = OpenBlock(openPatchStream, HeaderSize))
            using (Stream diff = OpenBlock(openPatchStream, HeaderSize + controlLength))
            using (Stream extra = OpenBlock(openPatchStream, HeaderSize + controlLength + diffLength))
            {
                byte[] triple = new byte[24];
                byte[] bytes = new byte[BufferSize];
                byte[] oldBytes = new byte[BufferSize];
                long newPosition = 0;
                long oldPosition = 0;
                while (newPosition < newSize)
                {
                    ReadExactly(control, triple, 24);
                    long addLength = ReadInt64(triple, 0);
                    long copyLength = ReadInt64(triple, 8);
                    long seek = ReadInt64(triple, 16);
                    if (addLength < 0 || copyLength < 0 || newPosition + addLength + copyLength > newSize)
                        throw new InvalidDataException("Corrupt patch: the control block does not fit the new file.");

                    // Add the diff block byte-wise to the old file; bytes outside the old file add nothing
                    for (long left = addLength; left > 0; )
                    {
                        int count = (int)Math.Min(left, BufferSize);
                        ReadExactly(diff, bytes, count);
                        long start = Math.Max(oldPosition, 0);
                        long end = Math.Min(oldPosition + count, input.Length);
                        if (start < end)
                        {
                            input.Position = start;
                            ReadExactly(input, oldBytes, (int)(end - start));
                            for (long i = start; i < end; i++)
                                bytes[i - oldPosition] += oldBytes[i - start];
                        }
                        output.Write(bytes, 0, count);
                        oldPosition += count;
                        left -= count;
                    }

                    // Copy the extra block as it is
                    for (long left = copyLength; left > 0; )
                    {
                        int count = (int)Math.Min(left, BufferSize);
                        ReadExactly(extra, bytes, count);
                        output.Write(bytes, 0, count);
                        left -= count;
                    }

                    newPosition += addLength + copyLength;
                    oldPosition += seek;
                }
            }
        }

        private static Stream OpenBlock(Func<Stream> openPatchStream, long offset)
        {
            Stream patch = openPatchStream();
            patch.Position = offset;
            return new BZip2InputStream(patch);
        }

        // bsdiff's integer: little-endian magnitude, sign in the top bit of the last byte
        private static long ReadInt64(byte[] bytes, int offset)
        {
            long value = bytes[offset + 7] & 0x7F;
            for (int i = 6; i >= 0; i--)
                value = value * 256 + bytes[offset + i];
            return (bytes[offset + 7] & 0x80) != 0 ? -value : value;
        }

        private static void ReadExactly(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException("Corrupt patch: it ends too early.");
            }
        }
    }
}
