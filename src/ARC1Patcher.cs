/*
 * Rewrites an ARC1 resource archive so that chosen entries get new contents, and can undo that
 * from a backup. Every block, the 16-byte header included, is XORed with a keystream seeded from
 * the block's own file offset, and every data and directory block is a big-endian length prefix
 * followed by gzip data. Patch reads the directory through ParseDirectory, re-encodes every entry
 * at its new offset into a temporary file, appends a rebuilt directory, and writes the header
 * last. Only then is the original copied to a backup (once) and replaced; Restore moves that
 * backup back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ChronoTriggerCZ
{
    internal static class ARC1Patcher
    {
        private const uint BASE_SEED = 0x19000000;
        private const uint LCG_MULT = 1103515245;
        private const uint LCG_INC = 12345;

        /// <summary>XOR transformation shared by compression and decompression.</summary>
        private static byte[] XorCodec(byte[] data, uint blockOffset)
        {
            var output = new byte[data.Length];
            // Because the seed includes the block offset, the same bytes encode differently at
            // another position, so a block cannot be moved without being re-encoded. The uint
            // arithmetic wraps modulo 2^32.
            uint seed = BASE_SEED + blockOffset;
            for (int i = 0; i < data.Length; i++)
            {
                // The state advances before each byte, and only its top 8 bits are used. XOR is
                // its own inverse, so this one routine both encrypts and decrypts.
                seed = seed * LCG_MULT + LCG_INC;
                output[i] = (byte)(data[i] ^ ((seed >> 24) & 0xFF));
            }
            return output;
        }

        /// <summary>Decrypts and decompresses an ARC1 block.</summary>
        private static byte[] DecompressBlock(byte[] encrypted, uint blockOffset)
        {
            byte[] compressed = XorCodec(encrypted, blockOffset);
            // Skips the 4-byte big-endian uncompressed-length prefix that CompressBlock writes.
            // Decompression runs to the end of the gzip stream, so the prefix is not checked.
            using (var ms = new MemoryStream(compressed, 4, compressed.Length - 4))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var result = new MemoryStream())
            {
                gz.CopyTo(result);
                return result.ToArray();
            }
        }

        /// <summary>Compresses and encrypts data into an ARC1 block.</summary>
        private static byte[] CompressBlock(byte[] data, uint blockOffset)
        {
            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray so the gzip trailer is flushed
                // into ms.
                using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) { gz.Write(data, 0, data.Length); }
                compressed = ms.ToArray();
            }
            byte[] full = new byte[4 + compressed.Length];
            // The prefix is big-endian, unlike the directory fields written with BitConverter.
            // Example: a length of 300 (0x12C) gives 00 00 01 2C.
            full[0] = (byte)((data.Length >> 24) & 0xFF);
            full[1] = (byte)((data.Length >> 16) & 0xFF);
            full[2] = (byte)((data.Length >> 8) & 0xFF);
            full[3] = (byte)(data.Length & 0xFF);
            Array.Copy(compressed, 0, full, 4, compressed.Length);
            return XorCodec(full, blockOffset);
        }

        /// <summary>Parses the ARC1 directory and returns the list of entries.</summary>
        private static ArcEntry[] ParseDirectory(string resourcesPath, out uint dirOffset, out uint dirLength)
        {
            byte[] encHeader, compDir;
            using (var fs = new FileStream(resourcesPath, FileMode.Open, FileAccess.Read))
            {
                encHeader = new byte[16];
                fs.Read(encHeader, 0, 16);
                // The header is always encoded with offset 0. Bytes 8–11 hold the directory's file
                // offset and bytes 12–15 the length of its stored (encoded, compressed) block.
                byte[] header = XorCodec(encHeader, 0);
                if (header[0] != 0x41 || header[1] != 0x52 || header[2] != 0x43 || header[3] != 0x31)
                    throw new Exception("Neplatny resources.bin (spatny ARC1 magic)");
                dirOffset = BitConverter.ToUInt32(header, 8);
                dirLength = BitConverter.ToUInt32(header, 12);
                fs.Seek(dirOffset, SeekOrigin.Begin);
                compDir = new byte[dirLength];
                fs.Read(compDir, 0, (int)dirLength);
            }

            // The directory block is keyed by its own offset, like any data block.
            byte[] dir = DecompressBlock(compDir, dirOffset);
            uint count = BitConverter.ToUInt32(dir, 0);
            var entries = new ArcEntry[count];
            // Decompressed layout: a 4-byte count, then 12-byte records (path offset, data offset,
            // stored length). Path offsets count from the start of the decompressed directory and
            // point at NUL-terminated UTF-8 strings. Example: record 2 starts at byte 4 + 2*12 =
            // 28.
            for (int i = 0; i < count; i++)
            {
                int off = 4 + i * 12;
                uint pathOff = BitConverter.ToUInt32(dir, off);
                uint dataOff = BitConverter.ToUInt32(dir, off + 4);
                uint dataLen = BitConverter.ToUInt32(dir, off + 8);
                int end = (int)pathOff;
                while (end < dir.Length && dir[end] != 0) end++;
                string path = Encoding.UTF8.GetString(dir, (int)pathOff, end - (int)pathOff);
                entries[i] = new ArcEntry { Path = path, Offset = dataOff, Size = dataLen };
            }
            return entries;
        }

        /// <summary>
        /// Offset and Size describe the encoded block as stored in the file, not the decompressed
        /// contents.
        /// </summary>
        private struct ArcEntry { public string Path; public uint Offset; public uint Size; }

        /// <summary>Patches the archive by replacing the specified files.</summary>
        public static void Patch(string resourcesPath, Dictionary<string, byte[]> replacements, Action<string> log, Action<int> progress)
        {
            uint dirOffset, dirLength;
            var entries = ParseDirectory(resourcesPath, out dirOffset, out dirLength);
            log("Nalezeno " + entries.Length + " souboru v archivu");
            log("Nahrazuji " + replacements.Count + " souboru...");

            // Sorting by offset keeps the original on-disk order in the output. The rebuilt
            // directory is then also listed in that order.
            Array.Sort(entries, (a, b) => a.Offset.CompareTo(b.Offset));

            string tempPath = resourcesPath + ".patching";
            using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            using (var original = new FileStream(resourcesPath, FileMode.Open, FileAccess.Read))
            {
                // Reserves space for the header, which can only be filled in once the directory
                // offset and total size are known.
                output.Write(new byte[16], 0, 16);
                uint currentOffset = 16;
                var newEntries = new List<ArcEntry>();

                for (int i = 0; i < entries.Length; i++)
                {
                    byte[] raw;
                    // Only paths already in the archive are replaced; dictionary keys with no
                    // matching entry are ignored.
                    if (replacements.ContainsKey(entries[i].Path))
                    {
                        raw = replacements[entries[i].Path];
                    }
                    else
                    {
                        // Unchanged entries are still decoded and re-encoded, because their new
                        // offset changes the keystream.
                        original.Seek(entries[i].Offset, SeekOrigin.Begin);
                        byte[] comp = new byte[entries[i].Size];
                        original.Read(comp, 0, comp.Length);
                        raw = DecompressBlock(comp, entries[i].Offset);
                    }

                    byte[] recompressed = CompressBlock(raw, currentOffset);
                    output.Write(recompressed, 0, recompressed.Length);
                    newEntries.Add(new ArcEntry { Path = entries[i].Path, Offset = currentOffset, Size = (uint)recompressed.Length });
                    currentOffset += (uint)recompressed.Length;

                    // Progress covers 0–90 here and is reported every 500 entries. Example: entry
                    // 500 of 2000 reports 500*90/2000 = 22.
                    if ((i + 1) % 500 == 0)
                    {
                        progress((i + 1) * 90 / entries.Length);
                        log("  Zpracovano " + (i + 1) + "/" + entries.Length + "...");
                    }
                }

                // The path strings follow the count and the record table. Example: 3 entries give
                // a string area starting at 4 + 36 = 40.
                int dataStart = 4 + newEntries.Count * 12;
                var dirMs = new MemoryStream();
                var strMs = new MemoryStream();
                var pathOffsets = new Dictionary<string, int>();

                foreach (var e in newEntries)
                {
                    // A duplicate path reuses the offset of its first string instead of storing
                    // the text again.
                    if (!pathOffsets.ContainsKey(e.Path))
                    {
                        pathOffsets[e.Path] = dataStart + (int)strMs.Length;
                        byte[] pathBytes = Encoding.UTF8.GetBytes(e.Path);
                        strMs.Write(pathBytes, 0, pathBytes.Length);
                        strMs.WriteByte(0);
                    }
                    byte[] tmp = BitConverter.GetBytes(pathOffsets[e.Path]);
                    dirMs.Write(tmp, 0, 4);
                    tmp = BitConverter.GetBytes(e.Offset);
                    dirMs.Write(tmp, 0, 4);
                    tmp = BitConverter.GetBytes(e.Size);
                    dirMs.Write(tmp, 0, 4);
                }

                byte[] dirEntryCount = BitConverter.GetBytes(newEntries.Count);
                byte[] dirEntries = dirMs.ToArray();
                byte[] dirStrings = strMs.ToArray();
                byte[] fullDir = new byte[4 + dirEntries.Length + dirStrings.Length];
                Array.Copy(dirEntryCount, 0, fullDir, 0, 4);
                Array.Copy(dirEntries, 0, fullDir, 4, dirEntries.Length);
                Array.Copy(dirStrings, 0, fullDir, 4 + dirEntries.Length, dirStrings.Length);

                uint newDirOffset = currentOffset;
                byte[] newComprDir = CompressBlock(fullDir, newDirOffset);
                output.Write(newComprDir, 0, newComprDir.Length);
                // Read after the directory is written, so the total size covers the whole file.
                uint newTotalSize = (uint)output.Length;

                byte[] newHeader = new byte[16];
                newHeader[0] = 0x41; newHeader[1] = 0x52; newHeader[2] = 0x43; newHeader[3] = 0x31;
                Array.Copy(BitConverter.GetBytes(newTotalSize), 0, newHeader, 4, 4);
                Array.Copy(BitConverter.GetBytes(newDirOffset), 0, newHeader, 8, 4);
                Array.Copy(BitConverter.GetBytes((uint)newComprDir.Length), 0, newHeader, 12, 4);

                byte[] encHeader = XorCodec(newHeader, 0);
                // Seeks back to overwrite the 16 bytes reserved earlier.
                output.Seek(0, SeekOrigin.Begin);
                output.Write(encHeader, 0, 16);
            }

            progress(95);

            string backupPath = resourcesPath + ".backup";
            // A backup is only made if none exists, so repeated patching keeps the first unpatched
            // file rather than an already patched one.
            if (!File.Exists(backupPath))
            {
                log("Vytvarim zalohu originalu...");
                File.Copy(resourcesPath, backupPath);
            }
            // The original is replaced only after the temporary file is complete and closed, so an
            // exception while encoding leaves it untouched.
            File.Delete(resourcesPath);
            File.Move(tempPath, resourcesPath);
            progress(100);
            log("Hotovo!");
        }

        public static bool Restore(string resourcesPath, Action<string> log)
        {
            string backupPath = resourcesPath + ".backup";
            if (File.Exists(backupPath))
            {
                if (File.Exists(resourcesPath)) File.Delete(resourcesPath);
                // Moving the backup back consumes it, so a second Restore finds no backup and
                // returns false.
                File.Move(backupPath, resourcesPath);
                log("Original obnoven ze zalohy!");
                return true;
            }
            log("[CHYBA] Zaloha nenalezena!");
            log("Pouzijte Steam: Vlastnosti > Nainstalovane soubory > Overit integritu");
            return false;
        }
    }
}
