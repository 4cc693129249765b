/*
 * Supplies the program's text and numeric constants from manifest resources and checks a checksum
 * over the loaded module image. ResourceStrings and ConstantPool each hold a private singleton
 * that reads its resource once, on first use, through ResourceDecompressor.Unpack, and then
 * answers lookups by integer id or index. Both singletons obtain their resource name from a small
 * character-XOR routine held in a static delegate, which must be set before the singleton is
 * built. IntegrityChecker walks the PE section table in memory, folds selected sections into a
 * running hash and ends the process through Environment.FailFast if the result disagrees with the
 * stored value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

internal sealed class ResourceStrings
{
    private sealed class StringTable
    {
        /// <summary>
        /// Declared above Instance on purpose: static initializers run in textual order, and the
        /// constructor needs this delegate already set.
        /// </summary>
        private static readonly StringDecoder NameDecoder = new StringDecoder(DecodeText);
        public static readonly StringTable Instance = new StringTable();
        private Dictionary<int, string> strings;

        private StringTable()
        {
            Stream stream = ResourceDecompressor.Unpack(Assembly.GetExecutingAssembly().GetManifestResourceStream(NameDecoder(0)));
            long length = stream.Length;
            BinaryReader binaryReader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            // Every string is keyed by the stream position where it starts, not by a running
            // index; the first string, at position 0, gets key (0 + 50) ^ 36210 = 36160. XOR with
            // a constant is one-to-one, so distinct positions give distinct keys and Add cannot
            // collide.
            while (stream.Position < length)
            {
                strings.Add(((int)stream.Position + 50) ^ 36210, binaryReader.ReadString());
            }
        }

        /// <summary>
        /// An id that matches no string start throws KeyNotFoundException.
        /// </summary>
        public string Lookup(int id)
        {
            return strings[id];
        }
    }

    private delegate string StringDecoder(int p0);

    public static string GetString(int id)
    {
        return StringTable.Instance.Lookup(id);
    }

    /// <summary>
    /// Each character is XORed with 155 and with key. NameDecoder passes 0, which leaves only the
    /// 155 mask.
    /// </summary>
    public static string DecodeText(int key)
    {
        char[] array = "ùÝÞÏù".ToCharArray();
        int num = array.Length;
        while ((num -= 1) >= 0)
        {
            array[num] = (char)(array[num] ^ 155 ^ key);
        }
        return new string(array);
    }
}

internal class ConstantPool
{
    private sealed class ConstantLoader
    {
        /// <summary>
        /// Must be declared before Instance so the constructor's call to it finds the delegate
        /// already assigned.
        /// </summary>
        private static readonly NameProvider ResourceName = new NameProvider(DecodeName);
        public static readonly ConstantLoader Instance = new ConstantLoader();
        internal int[] Ints;
        internal long[] Longs;
        internal float[] Floats;
        internal double[] Doubles;

        private ConstantLoader()
        {
            Stream stream = ResourceDecompressor.Unpack(Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName()));
            Load(stream);
        }

        /// <summary>
        /// Four sections follow in a fixed order: ints, longs, floats, doubles. Each starts with a
        /// count XORed with its own constant. A count of zero or less leaves that array null, so a
        /// later Get call on it throws NullReferenceException.
        /// </summary>
        private void Load(Stream stream)
        {
            BinaryReader binaryReader = new BinaryReader(stream);

            int count = binaryReader.ReadInt32() ^ 602273559;
            if (count > 0)
            {
                Ints = new int[count];
                // Elements are filled from the last index down to 0, so the stream holds them in
                // reverse index order.
                while ((count -= 1) >= 0)
                {
                    Ints[count] = binaryReader.ReadInt32() ^ 2100229225;
                }
            }

            count = binaryReader.ReadInt32() ^ 0x4795B2F7;
            if (count > 0)
            {
                Longs = new long[count];
                while ((count -= 1) >= 0)
                {
                    // The mask is a positive 32-bit constant widened to long, so only the low 32
                    // bits of each value are flipped.
                    Longs[count] = binaryReader.ReadInt64() ^ 0x529E6F05;
                }
            }

            count = binaryReader.ReadInt32() ^ 1951683151;
            if (count > 0)
            {
                Floats = new float[count];
                while ((count -= 1) >= 0)
                {
                    Floats[count] = binaryReader.ReadSingle();
                }
            }

            count = binaryReader.ReadInt32() ^ 313631295;
            if (count > 0)
            {
                Doubles = new double[count];
                while ((count -= 1) >= 0)
                {
                    Doubles[count] = binaryReader.ReadDouble();
                }
            }
        }

        /// <summary>
        /// Layout: masked element count, element type name, kind byte, then the payload. Kinds 1
        /// and 2 return byte and char arrays without using the type name. Any other kind builds an
        /// array of the named type; an unknown name throws because throwOnError is true.
        /// </summary>
        internal static Array ReadArray(Stream stream)
        {
            BinaryReader binaryReader = new BinaryReader(stream);
            int count = binaryReader.ReadInt32() ^ 767466714;
            string typeName = binaryReader.ReadString();
            byte kind = binaryReader.ReadByte();
            if (kind == 1)
            {
                byte[] bytes = new byte[count];
                binaryReader.Read(bytes, 0, count);
                return bytes;
            }
            if (kind == 2)
            {
                // ReadChars counts characters, not bytes, and decodes them with the reader's
                // encoding, which defaults to UTF-8.
                return binaryReader.ReadChars(count);
            }
            Array array = Array.CreateInstance(Type.GetType(typeName, true), count);
            ReadElements(kind, array, count, binaryReader);
            return array;
        }

        /// <summary>
        /// The kind picks one reader method for every element. SetValue throws if the boxed value
        /// does not fit the array's element type, so the kind and the type name must agree.
        /// </summary>
        private static void ReadElements(byte kind, Array array, int count, BinaryReader reader)
        {
            for (int i = 0; i < count; i++)
            {
                object value;
                switch (kind)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    // Kinds 1 and 2 never reach here; any kind outside 3 to 13 is rejected.
                    default:
                        throw new InvalidOperationException();
                }
                array.SetValue(value, i);
            }
        }
    }

    private delegate string NameProvider();

    public static int GetInt(int index)
    {
        return ConstantLoader.Instance.Ints[index];
    }

    public static long GetLong(int index)
    {
        return ConstantLoader.Instance.Longs[index];
    }

    public static float GetFloat(int index)
    {
        return ConstantLoader.Instance.Floats[index];
    }

    public static double GetDouble(int index)
    {
        return ConstantLoader.Instance.Doubles[index];
    }

    /// <summary>
    /// The unpacked stream is disposed even when ReadArray throws.
    /// </summary>
    public static Array Deserialize(byte[] data)
    {
        Stream stream = ResourceDecompressor.Unpack(new MemoryStream(data));
        try
        {
            return ConstantLoader.ReadArray(stream);
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
    }

    public static string DecodeName()
    {
        char[] array = "ÈÌÈü".ToCharArray();
        int num = array.Length;
        while ((num -= 1) >= 0)
        {
            array[num] = (char)(array[num] ^ 0x9D);
        }
        return new string(array);
    }
}

internal class IntegrityChecker
{
    /// <summary>
    /// Marshal.GetHINSTANCE returns -1 for a module with no native image base, and the check is
    /// then skipped.
    /// </summary>
    internal static unsafe void VerifyChecksum()
    {
        Module module = typeof(IntegrityChecker).Module;
        byte* imageBase = (byte*)(void*)Marshal.GetHINSTANCE(module);
        if ((nint)imageBase == -1)
        {
            return;
        }

        string fullyQualifiedName = module.FullyQualifiedName;
        // A name starting with '<' marks an image laid out as the raw file, so sections are found
        // by file offset rather than by virtual address.
        bool isFlatLayout = fullyQualifiedName.Length > 0 && fullyQualifiedName[0] == '<';

        // Offset 60 holds e_lfanew. Offsets 6 and 20 in the NT headers are the section count and
        // the optional-header size. The section table starts after the 4-byte signature plus the
        // 20-byte file header plus the optional header.
        byte* ntHeaders = imageBase + *(uint*)(imageBase + 60);
        ushort sectionCount = *(ushort*)(ntHeaders + 6);
        ushort optionalHeaderSize = *(ushort*)(ntHeaders + 20);
        uint* section = (uint*)(ntHeaders + 24 + optionalHeaderSize);

        uint state0 = 1150655991u;
        uint state1 = 2087131053u;
        uint state2 = 22414447u;
        uint state3 = 1798147369u;
        uint expected = 0u;

        for (int n = 0; n < sectionCount; n++)
        {
            // The two name words of each 40-byte section header are multiplied into a key. After
            // section += 2, index 0 is VirtualSize, 1 is VirtualAddress and 3 is PointerToRawData.
            uint nameKey = section[0] * section[1];
            section += 2;
            if (nameKey == 2381882584u || nameKey == 1118119882u)
            {
                // The byte size divided by 4 gives a count of 32-bit words.
                uint wordCount = *section >> 2;
                uint offset = isFlatLayout ? section[3] : section[1];
                uint* data = (uint*)(imageBase + offset);
                // In this one section, the first 2 words are skipped and the last 27 are kept out
                // of the hash. With VirtualSize 0x1000, 1024 words give 2 skipped, 995 hashed and
                // 27 read afterwards.
                if (nameKey == 2381882584u)
                {
                    data += 2;
                    wordCount -= 2;
                    wordCount -= 27;
                }
                for (uint r = 0u; r < wordCount; r++)
                {
                    uint word = *data++;
                    uint next = (state0 ^ word) + (state1 + state2) + state3;
                    state0 = state1;
                    state1 = state2;
                    state2 = state3;
                    state3 = next;
                }
                if (nameKey == 2381882584u)
                {
                    for (uint t = 0u; t < 27u; t++)
                    {
                        // The loop reads all 27 words, but only the last one is kept as the stored
                        // checksum.
                        expected = *data++;
                    }
                }
            }
            // Together with the earlier 2, this moves 10 words (40 bytes) to the next section
            // header.
            section += 8;
        }

        // If the keyed section is absent, expected stays 0 and is compared against the hash as is.
        if (expected != state3)
        {
            FailFastExit();
        }
    }

    internal static void FailFastExit()
    {
        // FailFast ends the process at once with a null message; finally blocks and finalizers do
        // not run.
        Environment.FailFast(default);
    }
}
