// Stand-in for Octodiff, which no registry here serves: applies Octodiff binary deltas.
using System.IO;
using System.Text;

namespace Octodiff
{
    /// <summary>
    /// Applies an Octodiff delta: "OCTODELTA", version 1, the hash algorithm and hash, ">>>", then copy and data commands
    /// </summary>
    public static class Utilities
    {
        private const byte CopyCommand = 0x60;
        private const byte DataCommand = 0x80;

        public static void Apply(Stream basis, Stream delta, Stream output)
        {
            delta.Position = 0;
            var reader = new BinaryReader(delta, Encoding.UTF8, true);
            if (Encoding.ASCII.GetString(reader.ReadBytes(9)) != "OCTODELTA" || reader.ReadByte() != 1)
                throw new InvalidDataException("Corrupt delta: no OCTODELTA header.");
            reader.ReadString();
            reader.ReadBytes(reader.ReadInt32());
            if (Encoding.ASCII.GetString(reader.ReadBytes(3)) != ">>>")
                throw new InvalidDataException("Corrupt delta: no command start.");

            while (delta.Position < delta.Length)
            {
                byte command = reader.ReadByte();
                if (command == CopyCommand)
                {
                    basis.Position = reader.ReadInt64();
                    Copy(basis, output, reader.ReadInt64());
                }
                else if (command == DataCommand)
                {
                    Copy(delta, output, reader.ReadInt64());
                }
                else
                {
                    throw new InvalidDataException(string.Format("Corrupt delta: unknown command 0x{0:X2}.", command));
                }
            }
        }

        // Copies up to length bytes; a basis too short for a copy makes a result that Program's integrity check refuses
        private static void Copy(Stream source, Stream destination, long length)
        {
            byte[] buffer = new byte[65536];
            int n;
            while (length > 0 && (n = source.Read(buffer, 0, (int)System.Math.Min(length, buffer.Length))) > 0)
            {
                destination.Write(buffer, 0, n);
                length -= n;
            }
        }
    }
}

// Named by Program.cs, nothing in them is called
namespace Octodiff.Core { }
namespace Octodiff.Diagnostics { }
