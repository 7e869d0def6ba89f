// Stand-in for the game, whose program and resources.bin can't be had here. It writes a small
// ARC1 archive of sample English texts and reads one back as the game would load it. Its own code,
// written from the format that src/ARC1Patcher.cs reads and writes; it does not call the patcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Stubs
{
    /// <summary>
    /// Writes and reads a small archive in which every text and the directory are gzipped behind a
    /// big-endian length by Pack, and each such block, like the 16-byte header, is XOR-masked by
    /// Xor with a keystream seeded from the block's own file offset (zero for the header), so
    /// Unpack must be given the offset the block was written at. Write reserves the header slot
    /// first and fills it last, once the total length and the directory's offset and length are
    /// known; directory name offsets count from the start of the unpacked directory.
    /// </summary>
    internal static class SampleGame
    {
        private static readonly string[,] SampleFiles =
        {
            { "text/menu.txt", "New Game\nContinue\nOptions" },
            { "text/dialog.txt", "Good morning! Did you sleep well?" },
            { "text/items.txt", "Potion\nEther\nElixir" },
            { "ui/title.txt", "Press Start" },
        };

        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "write")
            {
                Console.WriteLine(Write(args[1]));
                return 0;
            }
            if (args.Length == 2 && args[0] == "read")
            {
                foreach (var entry in Read(args[1])) Console.WriteLine(entry.Key + ": " + entry.Value.Replace("\n", " | "));
                return 0;
            }
            Console.Error.WriteLine("usage: SampleGame write DIR | SampleGame read FILE");
            return 1;
        }

        /// <summary>Creates dir/resources.bin from the sample texts and returns its path.</summary>
        internal static string Write(string dir)
        {
            var file = new MemoryStream();
            file.Write(new byte[16], 0, 16);
            var table = new MemoryStream();
            var names = new MemoryStream();
            var tableWriter = new BinaryWriter(table);
            int count = SampleFiles.GetLength(0);
            tableWriter.Write(count);
            for (int i = 0; i < count; i++)
            {
                uint offset = (uint)file.Length;
                byte[] block = Pack(Encoding.UTF8.GetBytes(SampleFiles[i, 1]), offset);
                file.Write(block, 0, block.Length);
                tableWriter.Write(4 + count * 12 + (int)names.Length);
                tableWriter.Write(offset);
                tableWriter.Write(block.Length);
                byte[] name = Encoding.UTF8.GetBytes(SampleFiles[i, 0] + "\0");
                names.Write(name, 0, name.Length);
            }
            names.WriteTo(table);
            uint dirOffset = (uint)file.Length;
            byte[] directory = Pack(table.ToArray(), dirOffset);
            file.Write(directory, 0, directory.Length);

            var header = new BinaryWriter(new MemoryStream());
            header.Write(Encoding.ASCII.GetBytes("ARC1"));
            header.Write((uint)file.Length);
            header.Write(dirOffset);
            header.Write(directory.Length);
            byte[] headerBytes = ((MemoryStream)header.BaseStream).ToArray();
            Xor(headerBytes, 0);
            file.Position = 0;
            file.Write(headerBytes, 0, 16);

            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "resources.bin");
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        /// <summary>Loads every entry of an ARC1 archive as path and UTF-8 text, in directory order.</summary>
        internal static Dictionary<string, string> Read(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            byte[] header = new byte[16];
            Array.Copy(file, header, 16);
            Xor(header, 0);
            if (Encoding.ASCII.GetString(header, 0, 4) != "ARC1") throw new InvalidDataException("not an ARC1 archive");
            byte[] directory = Unpack(file, BitConverter.ToUInt32(header, 8), BitConverter.ToInt32(header, 12));
            var entries = new Dictionary<string, string>();
            for (int i = 0; i < BitConverter.ToInt32(directory, 0); i++)
            {
                int nameStart = BitConverter.ToInt32(directory, 4 + i * 12);
                string name = Encoding.UTF8.GetString(directory, nameStart, Array.IndexOf(directory, (byte)0, nameStart) - nameStart);
                byte[] data = Unpack(file, BitConverter.ToUInt32(directory, 8 + i * 12), BitConverter.ToInt32(directory, 12 + i * 12));
                entries[name] = Encoding.UTF8.GetString(data);
            }
            return entries;
        }

        /// <summary>Gzips data behind its big-endian length and encodes the block for its offset.</summary>
        private static byte[] Pack(byte[] data, uint offset)
        {
            var block = new MemoryStream();
            block.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
            using (var gzip = new GZipStream(block, CompressionMode.Compress, true)) gzip.Write(data, 0, data.Length);
            byte[] bytes = block.ToArray();
            Xor(bytes, offset);
            return bytes;
        }

        private static byte[] Unpack(byte[] file, uint offset, int length)
        {
            byte[] block = new byte[length];
            Array.Copy(file, offset, block, 0, length);
            Xor(block, offset);
            using (var gzip = new GZipStream(new MemoryStream(block, 4, length - 4), CompressionMode.Decompress))
            using (var data = new MemoryStream())
            {
                gzip.CopyTo(data);
                return data.ToArray();
            }
        }

        /// <summary>XORs each byte with the top byte of the next state of an LCG seeded from the offset.</summary>
        private static void Xor(byte[] bytes, uint offset)
        {
            uint state = 0x19000000u + offset;
            for (int i = 0; i < bytes.Length; i++)
            {
                state = state * 1103515245u + 12345u;
                bytes[i] ^= (byte)(state >> 24);
            }
        }
    }
}
