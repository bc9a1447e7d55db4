/*
 * Builds an index of the files packed in one folder's database archives and opens them for
 * reading. The constructor walks each archive's chunks. A file-table chunk may first be
 * unscrambled with the language's key and decompressed, and then ReadTable records each name's
 * archive, offset and size in _files. Archives are read in ordinal name order, so a name found in
 * a later archive replaces the earlier entry. OpenRead wraps one entry's byte range in a
 * StalkerDBStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Stalker_Mod_Manager
{
    public class StalkerDB
    {
        struct Entry
        {
            public string Archive;
            public int Offset, Size;
        }

        // Scrambler keys: table iterations, table seed, encrypt seed.
        static readonly Dictionary<string, uint[]> Keys = new Dictionary<string, uint[]>
        {
            { "ru", new uint[] { 2048, 20091958, 20031955 } },
            { "en", new uint[] { 1024, 6011979, 24031979 } }
        };

        // LZHUF decoding tables: codes of lengths 3, 4 x3, 5 x8, 6 x12, 7 x24, 8 x16 for the upper 6 bits of a position.
        static readonly byte[] DCode = new byte[256], DLen = new byte[256];

        readonly Dictionary<string, Entry> _files = new Dictionary<string, Entry>();

        /// <summary>
        /// Fills DCode and DLen for every byte value. Each code of length len owns 2^(8-len)
        /// consecutive entries, because the remaining 8-len bits of the byte belong to what follows
        /// it: 32 + 48 + 64 + 48 + 48 + 16 covers all 256. For example, byte 80 is the first
        /// length-5 entry, so it maps to code 4 with length 5.
        /// </summary>
        static StalkerDB()
        {
            int[] counts = { 1, 3, 8, 12, 24, 16 };
            for(int len = 3, code = 0, i = 0; len <= 8; len++)
                for(int n = 0; n < counts[len - 3]; n++, code++)
                    for(int k = 0; k < 1 << (8 - len); k++, i++)
                    {
                        DCode[i] = (byte)code;
                        DLen[i] = (byte)len;
                    }
        }

        public StalkerDB(string path, string language)
        {
            uint[] key = Keys[language];
            string[] archives = Directory.GetFiles(path, "*.db*");
            Array.Sort(archives, StringComparer.Ordinal);

            foreach(string archive in archives)
                using(var reader = new BinaryReader(File.OpenRead(archive)))
                {
                    while(reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        uint id = reader.ReadUInt32();
                        uint size = reader.ReadUInt32();
                        // Only chunks whose low 31 id bits equal 1 hold a file table; any other
                        // chunk is skipped by its size.
                        if(1 != (id & 0x7FFFFFFF))
                        {
                            reader.BaseStream.Seek(size, SeekOrigin.Current);
                            continue;
                        }

                        byte[] table = reader.ReadBytes((int)size);
                        // The high id bit marks a table that must be unscrambled before the LZHUF
                        // decoder can read it.
                        if(0 != (id & 0x80000000)) table = Decompress(Unscramble(table, key));
                        ReadTable(archive, table);
                    }
                }
        }

        public IEnumerable<string> GetFiles()
        {
            return _files.Keys;
        }

        public StalkerDBStream OpenRead(string file)
        {
            Entry entry = _files[file];
            return new StalkerDBStream(entry.Archive, entry.Offset, entry.Size);
        }

        void ReadTable(string archive, byte[] table)
        {
            using(var reader = new BinaryReader(new MemoryStream(table)))
            {
                while(reader.BaseStream.Position < table.Length)
                {
                    // The 16-bit record length counts the name plus the four 32-bit fields around
                    // it, so a value of 26 gives a 10-byte name.
                    int nameLength = reader.ReadUInt16() - 16;
                    reader.ReadUInt32(); // real size
                    int size = reader.ReadInt32();
                    reader.ReadUInt32(); // crc
                    string file = Encoding.ASCII.GetString(reader.ReadBytes(nameLength)).Replace('\\', Path.DirectorySeparatorChar);
                    // The offset follows the name, and assigning rather than adding lets a
                    // repeated name overwrite its earlier entry.
                    _files[file] = new Entry { Archive = archive, Offset = reader.ReadInt32(), Size = size };
                }
            }
        }

        /// <summary>
        /// Linear congruential step modulo 2^32, since uint arithmetic wraps; the high 32 bits of
        /// seed times range fall in 0..range-1, so a seed of 0x80000000 with range 256 gives 128.
        /// </summary>
        static uint Random(ref uint seed, uint range)
        {
            seed = seed * 0x08088405 + 1;
            return (uint)(((ulong)seed * range) >> 32);
        }

        /// <summary>
        /// Runs key[0] random swaps seeded by key[1] to turn the identity into a permutation, and
        /// inverts it into back. A second generator seeded by key[2] then yields one XOR byte per
        /// data byte. The array is changed in place and returned.
        /// </summary>
        static byte[] Unscramble(byte[] data, uint[] key)
        {
            var alphabet = new byte[256];
            var back = new byte[256];
            for(int i = 0; i < 256; i++) alphabet[i] = (byte)i;

            uint seed = key[1];
            for(uint n = 0; n < key[0]; n++)
            {
                uint j = Random(ref seed, 256);
                uint k = Random(ref seed, 256);
                while(k == j) k = Random(ref seed, 256);

                byte swap = alphabet[j];
                alphabet[j] = alphabet[k];
                alphabet[k] = swap;
            }
            // If alphabet[i] is v then back[v] is i, so back[alphabet[b] ^ x ^ x] gives b back.
            for(int i = 0; i < 256; i++) back[alphabet[i]] = (byte)i;

            seed = key[2];
            for(int i = 0; i < data.Length; i++) data[i] = back[data[i] ^ (Random(ref seed, 256) & 0xFF)];
            return data;
        }

        // Okumura's LZHUF: LZSS with adaptive Huffman codes.
        static byte[] Decompress(byte[] data)
        {
            // Window of 4096 bytes and matches of 3 to 60 bytes; the 314 symbols are 256 literals
            // and 58 match lengths, giving a tree of 627 nodes with the root at R.
            const int N = 4096, F = 60, Threshold = 2, NChar = 256 - Threshold + F, T = NChar * 2 - 1, R = T - 1;
            const int MaxFreq = 0x4000;

            // freq keeps counts ascending, with a sentinel at T. son gives an internal node's left
            // child, the right one being next, or symbol + T for a leaf. prnt[c + T] locates
            // symbol c's leaf.
            var freq = new int[T + 1];
            var prnt = new int[T + NChar];
            var son = new int[T];
            long bit = 32;

            int GetBit()
            {
                // Zeros past the end, as a valid stream may read a byte or two beyond it.
                long index = bit >> 3;
                if(index >= data.Length + 2) throw new EndOfStreamException("LZHUF stream runs past the chunk.");
                int value = index < data.Length ? (data[index] >> (7 - (int)(bit & 7))) & 1 : 0;
                bit++;
                return value;
            }

            // Rebuilds the tree from halved counts; leaves are rounded up, so 5 becomes 3 and 1
            // stays 1, never 0.
            void Reconst()
            {
                for(int i = 0, leaf = 0; i < T; i++)
                    if(son[i] >= T)
                    {
                        freq[leaf] = (freq[i] + 1) / 2;
                        son[leaf] = son[i];
                        leaf++;
                    }

                for(int i = 0, j = NChar; j < T; i += 2, j++)
                {
                    int f = freq[j] = freq[i] + freq[i + 1];
                    int k = j - 1;
                    while(f < freq[k]) k--;
                    k++;
                    Array.Copy(freq, k, freq, k + 1, j - k);
                    freq[k] = f;
                    Array.Copy(son, k, son, k + 1, j - k);
                    son[k] = i;
                }

                for(int i = 0; i < T; i++)
                {
                    int k = son[i];
                    prnt[k] = i;
                    if(k < T) prnt[k + 1] = i;
                }
            }

            // Raises the counts from symbol c's leaf up to the root. When a raised count passes
            // the next node's, the node trades places with the last node of smaller count, keeping
            // freq ascending; the 0xFFFF sentinel at freq[T] stops that scan.
            void Update(int c)
            {
                if(freq[R] == MaxFreq) Reconst();

                c = prnt[c + T];
                do
                {
                    int k = ++freq[c];
                    int l = c + 1;
                    if(k > freq[l])
                    {
                        while(k > freq[++l]) { }
                        l--;
                        freq[c] = freq[l];
                        freq[l] = k;

                        int i = son[c];
                        prnt[i] = l;
                        if(i < T) prnt[i + 1] = l;

                        int j = son[l];
                        son[l] = i;
                        prnt[j] = c;
                        if(j < T) prnt[j + 1] = c;
                        son[c] = j;

                        c = l;
                    }
                } while((c = prnt[c]) != 0);
            }

            for(int i = 0; i < NChar; i++)
            {
                freq[i] = 1;
                son[i] = i + T;
                prnt[i + T] = i;
            }
            for(int i = 0, j = NChar; j <= R; i += 2, j++)
            {
                freq[j] = freq[i] + freq[i + 1];
                son[j] = i;
                prnt[i] = prnt[i + 1] = j;
            }
            freq[T] = 0xFFFF;

            long size = BitConverter.ToUInt32(data, 0);
            var output = new MemoryStream();
            var text = new byte[N];
            // The window starts as spaces and writing starts at N - F, so early matches that reach
            // before the first byte copy spaces.
            for(int i = 0; i < N; i++) text[i] = 0x20;
            int r = N - F;

            void Put(byte b)
            {
                output.WriteByte(b);
                text[r] = b;
                r = (r + 1) & (N - 1);
            }

            while(output.Length < size)
            {
                int c = son[R];
                while(c < T) c = son[c + GetBit()];
                c -= T;
                Update(c);

                if(c < 256)
                {
                    Put((byte)c);
                    continue;
                }

                // The distance's upper 6 bits come from a variable-length code decoded through
                // DCode and DLen, followed by 6 plain bits, so DLen - 2 more bits complete the 8
                // already read. For example, first byte 80 gives code 4 of length 5, and three
                // more bits 101 make position 645. Its low 6 bits are 5, so the distance is 4 << 6
                // | 5 = 261.
                int position = 0;
                for(int n = 0; n < 8; n++) position = (position << 1) + GetBit();
                int upper = DCode[position] << 6;
                for(int n = DLen[position] - 2; n > 0; n--) position = (position << 1) + GetBit();

                int start = (r - (upper | (position & 0x3F)) - 1) & (N - 1);
                // Symbol c copies c - 253 bytes, so 256 copies 3 and 313 copies 60; copying byte
                // by byte lets a match repeat bytes it has just written.
                for(int k = 0; k < c - 253; k++) Put(text[(start + k) & (N - 1)]);
            }

            return output.ToArray();
        }
    }
}
