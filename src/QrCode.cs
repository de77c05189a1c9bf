using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace HedgeSetup
{
    /// <summary>
    /// A QR code (ISO/IEC 18004) for a text: its UTF-8 bytes in byte mode, error correction level M,
    /// the smallest version that holds them.
    /// </summary>
    internal sealed class QrCode
    {
        public int Version { get; private set; }
        /// <summary>The mask pattern used, 0 to 7.</summary>
        public int Mask { get; private set; }
        /// <summary>Modules on a side, without the quiet zone.</summary>
        public int Size { get; private set; }

        private readonly bool[,] dark;          // [row, column]
        private readonly bool[,] reserved;      // function patterns, never masked

        // Level M, by version (index 0 unused): error correction codewords in each block, and blocks.
        private static readonly int[] EccPerBlock = { 0,
            10, 16, 26, 18, 24, 16, 18, 22, 22, 26, 30, 22, 22, 24, 24, 28, 28, 26, 26, 26,
            26, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28 };
        private static readonly int[] BlockCount = { 0,
            1, 1, 1, 2, 2, 4, 4, 4, 5, 5, 5, 8, 9, 9, 10, 10, 11, 13, 14, 16,
            17, 17, 18, 20, 21, 23, 25, 26, 28, 29, 31, 33, 35, 37, 38, 40, 43, 45, 47, 49 };

        private QrCode(int version)
        {
            Version = version;
            Size = 17 + 4 * version;
            dark = new bool[Size, Size];
            reserved = new bool[Size, Size];
        }

        /// <summary>
        /// mask 0 to 7 uses that mask; -1 takes the one with the lowest penalty.
        /// </summary>
        public static QrCode Encode(string text, int mask)
        {
            if (mask < -1 || mask > 7) throw new ArgumentOutOfRangeException("mask", "The mask must be 0 to 7, or -1 to choose one.");
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            int version = 1;
            while (4 + CountBits(version) + data.Length * 8 > DataCodewords(version) * 8)
            {
                if (++version > 40) throw new ArgumentException("The text is too long for a QR code.");
            }

            var bits = new BitList();
            bits.Add(4, 4);                                 // byte mode
            bits.Add(data.Length, CountBits(version));
            foreach (byte b in data) bits.Add(b, 8);
            int capacity = DataCodewords(version) * 8;
            bits.Add(0, Math.Min(4, capacity - bits.Count));  // terminator
            bits.Add(0, (8 - bits.Count % 8) % 8);
            for (int pad = 0xEC; bits.Count < capacity; pad ^= 0xEC ^ 0x11) bits.Add(pad, 8);

            var code = new QrCode(version);
            code.DrawFunctionPatterns();
            code.DrawCodewords(code.AddErrorCorrection(bits.ToBytes()));
            if (mask < 0)
            {
                int best = int.MaxValue;
                for (int candidate = 0; candidate < 8; candidate++)
                {
                    code.ApplyMask(candidate);
                    code.DrawFormat(candidate);
                    int penalty = code.Penalty();
                    if (penalty < best) { best = penalty; mask = candidate; }
                    code.ApplyMask(candidate);              // masking twice undoes it
                }
            }
            code.Mask = mask;
            code.ApplyMask(mask);
            code.DrawFormat(mask);
            return code;
        }

        /// <summary>One line a row, 1 dark and 0 light, without the quiet zone.</summary>
        public string ToText()
        {
            var text = new StringBuilder();
            for (int row = 0; row < Size; row++)
            {
                for (int column = 0; column < Size; column++) text.Append(dark[row, column] ? '1' : '0');
                text.Append('\n');
            }
            return text.ToString();
        }

        /// <summary>scale pixels a module, with a light quiet zone of 4 modules round it.</summary>
        public Bitmap ToBitmap(int scale, Color darkColor, Color lightColor)
        {
            int side = (Size + 8) * scale;
            var bitmap = new Bitmap(side, side);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(darkColor))
            {
                graphics.Clear(lightColor);
                for (int row = 0; row < Size; row++)
                    for (int column = 0; column < Size; column++)
                        if (dark[row, column]) graphics.FillRectangle(brush, (column + 4) * scale, (row + 4) * scale, scale, scale);
            }
            return bitmap;
        }

        // ---- Capacity -----------------------------------------------------------------------

        private static int CountBits(int version) { return version < 10 ? 8 : 16; }

        /// <summary>Modules left for codewords once the function patterns are placed, in bytes.</summary>
        private static int RawCodewords(int version)
        {
            int modules = (16 * version + 128) * version + 64;
            if (version >= 2)
            {
                int align = version / 7 + 2;
                modules -= (25 * align - 10) * align - 55;
                if (version >= 7) modules -= 36;
            }
            return modules / 8;
        }

        private static int DataCodewords(int version)
        {
            return RawCodewords(version) - EccPerBlock[version] * BlockCount[version];
        }

        // ---- Function patterns ----------------------------------------------------------------

        private void Set(int row, int column, bool isDark)
        {
            dark[row, column] = isDark;
            reserved[row, column] = true;
        }

        private static int[] AlignmentCentres(int version)
        {
            if (version == 1) return new int[0];
            int count = version / 7 + 2;
            int step = version == 32 ? 26 : (version * 4 + count * 2 + 1) / (count * 2 - 2) * 2;
            var centres = new int[count];
            centres[0] = 6;
            for (int i = count - 1, position = version * 4 + 10; i >= 1; i--, position -= step) centres[i] = position;
            return centres;
        }

        private void DrawFunctionPatterns()
        {
            for (int i = 0; i < Size; i++)
            {
                Set(6, i, i % 2 == 0);
                Set(i, 6, i % 2 == 0);
            }
            DrawFinder(3, 3);
            DrawFinder(3, Size - 4);
            DrawFinder(Size - 4, 3);
            int[] centres = AlignmentCentres(Version);
            foreach (int row in centres)
                foreach (int column in centres)
                {
                    // The three corners that hold finder patterns get none.
                    if ((row == 6 && column == 6) || (row == 6 && column == Size - 7) || (row == Size - 7 && column == 6)) continue;
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                            Set(row + dy, column + dx, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
                }
            // Reserve the format areas now; DrawFormat fills them once the mask is known.
            DrawFormat(0);
            if (Version >= 7)
            {
                int remainder = Version;
                for (int i = 0; i < 12; i++) remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
                int versionBits = Version << 12 | remainder;
                for (int i = 0; i < 18; i++)
                {
                    bool bit = ((versionBits >> i) & 1) != 0;
                    Set(i / 3, Size - 11 + i % 3, bit);
                    Set(Size - 11 + i % 3, i / 3, bit);
                }
            }
        }

        /// <summary>A finder pattern centred on (row, column), with its light separator.</summary>
        private void DrawFinder(int row, int column)
        {
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                {
                    int y = row + dy, x = column + dx;
                    if (y < 0 || y >= Size || x < 0 || x >= Size) continue;
                    int distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    Set(y, x, distance != 2 && distance != 4);
                }
        }

        /// <summary>The 15 format bits (level M, the mask) in both copies, and the dark module.</summary>
        private void DrawFormat(int mask)
        {
            int data = 0 << 3 | mask;                       // level M is 00
            int remainder = data;
            for (int i = 0; i < 10; i++) remainder = (remainder << 1) ^ ((remainder >> 9) * 0x537);
            int format = (data << 10 | remainder) ^ 0x5412;
            Func<int, bool> bit = i => ((format >> i) & 1) != 0;

            for (int i = 0; i <= 5; i++) Set(i, 8, bit(i));
            Set(7, 8, bit(6));
            Set(8, 8, bit(7));
            Set(8, 7, bit(8));
            for (int i = 9; i < 15; i++) Set(8, 14 - i, bit(i));

            for (int i = 0; i < 8; i++) Set(8, Size - 1 - i, bit(i));
            for (int i = 8; i < 15; i++) Set(Size - 15 + i, 8, bit(i));
            Set(Size - 8, 8, true);
        }

        // ---- Codewords ----------------------------------------------------------------------------

        /// <summary>Splits the data into blocks, adds each block's Reed-Solomon codewords and interleaves them.</summary>
        private byte[] AddErrorCorrection(byte[] data)
        {
            int blocks = BlockCount[Version], ecc = EccPerBlock[Version];
            int raw = RawCodewords(Version);
            int shortBlocks = blocks - raw % blocks;
            int shortLength = raw / blocks;                 // data and error correction of a short block
            byte[] divisor = Generator(ecc);
            var dataBlocks = new byte[blocks][];
            var eccBlocks = new byte[blocks][];
            for (int i = 0, offset = 0; i < blocks; i++)
            {
                int length = shortLength - ecc + (i < shortBlocks ? 0 : 1);
                dataBlocks[i] = new byte[length];
                Array.Copy(data, offset, dataBlocks[i], 0, length);
                offset += length;
                eccBlocks[i] = Remainder(dataBlocks[i], divisor);
            }
            var result = new byte[raw];
            int k = 0;
            for (int i = 0; i <= shortLength - ecc; i++)
                for (int j = 0; j < blocks; j++)
                    if (i < dataBlocks[j].Length) result[k++] = dataBlocks[j][i];
            for (int i = 0; i < ecc; i++)
                for (int j = 0; j < blocks; j++) result[k++] = eccBlocks[j][i];
            return result;
        }

        /// <summary>Multiplication in GF(256) with the field polynomial x^8 + x^4 + x^3 + x^2 + 1.</summary>
        private static int Multiply(int a, int b)
        {
            int product = 0;
            for (int i = 7; i >= 0; i--)
            {
                product = (product << 1) ^ ((product >> 7) * 0x11D);
                if (((b >> i) & 1) != 0) product ^= a;
            }
            return product;
        }

        /// <summary>The coefficients, highest first without the leading 1, of (x - 1)(x - a)...(x - a^(degree-1)).</summary>
        private static byte[] Generator(int degree)
        {
            var result = new byte[degree];
            result[degree - 1] = 1;
            int root = 1;
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < degree; j++)
                {
                    result[j] = (byte)Multiply(result[j], root);
                    if (j + 1 < degree) result[j] ^= result[j + 1];
                }
                root = Multiply(root, 2);
            }
            return result;
        }

        private static byte[] Remainder(byte[] data, byte[] divisor)
        {
            var result = new byte[divisor.Length];
            foreach (byte b in data)
            {
                int factor = b ^ result[0];
                Array.Copy(result, 1, result, 0, result.Length - 1);
                result[result.Length - 1] = 0;
                for (int i = 0; i < result.Length; i++) result[i] ^= (byte)Multiply(divisor[i], factor);
            }
            return result;
        }

        /// <summary>Places the codewords in the standard's zigzag, two columns at a time from the bottom right.</summary>
        private void DrawCodewords(byte[] codewords)
        {
            int index = 0;
            for (int right = Size - 1; right >= 1; right -= 2)
            {
                if (right == 6) right = 5;                  // the vertical timing pattern
                for (int step = 0; step < Size; step++)
                {
                    bool upward = ((right + 1) & 2) == 0;
                    int row = upward ? Size - 1 - step : step;
                    for (int j = 0; j < 2; j++)
                    {
                        int column = right - j;
                        if (reserved[row, column]) continue;
                        // Remainder bits past the last codeword stay light.
                        if (index < codewords.Length * 8) dark[row, column] = ((codewords[index >> 3] >> (7 - (index & 7))) & 1) != 0;
                        index++;
                    }
                }
            }
        }

        // ---- Masks and their penalty ---------------------------------------------------------------

        private void ApplyMask(int mask)
        {
            for (int i = 0; i < Size; i++)
                for (int j = 0; j < Size; j++)
                {
                    if (reserved[i, j]) continue;
                    bool flip;
                    switch (mask)
                    {
                        case 0: flip = (i + j) % 2 == 0; break;
                        case 1: flip = i % 2 == 0; break;
                        case 2: flip = j % 3 == 0; break;
                        case 3: flip = (i + j) % 3 == 0; break;
                        case 4: flip = (i / 2 + j / 3) % 2 == 0; break;
                        case 5: flip = i * j % 2 + i * j % 3 == 0; break;
                        case 6: flip = (i * j % 2 + i * j % 3) % 2 == 0; break;
                        default: flip = ((i + j) % 2 + i * j % 3) % 2 == 0; break;
                    }
                    dark[i, j] ^= flip;
                }
        }

        /// <summary>The standard's four penalty rules, summed.</summary>
        private int Penalty()
        {
            int penalty = 0, darkCount = 0;
            for (int line = 0; line < Size; line++)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    // pass 0 reads row `line`, pass 1 reads column `line`.
                    Func<int, bool> at = k => pass == 0 ? dark[line, k] : dark[k, line];
                    int run = 1;
                    int window = 0;
                    for (int k = 0; k < Size; k++)
                    {
                        if (k > 0)
                        {
                            if (at(k) == at(k - 1)) run++;
                            else run = 1;
                            // Rule 1: five or more alike in a line, 3 points and 1 more for each further module.
                            if (run == 5) penalty += 3;
                            else if (run > 5) penalty++;
                        }
                        // Rule 3: dark-light-dark x3-light-dark with four light modules on either side.
                        window = ((window << 1) | (at(k) ? 1 : 0)) & 0x7FF;
                        if (k >= 10 && (window == 0x5D0 || window == 0x05D)) penalty += 40;
                    }
                }
                for (int k = 0; k < Size; k++)
                {
                    if (dark[line, k]) darkCount++;
                    // Rule 2: each 2x2 block of one colour.
                    if (line > 0 && k > 0 && dark[line, k] == dark[line - 1, k] && dark[line, k] == dark[line, k - 1] && dark[line, k] == dark[line - 1, k - 1])
                        penalty += 3;
                }
            }
            // Rule 4: 10 points for each whole 5% that the dark share is away from half.
            int total = Size * Size;
            penalty += Math.Abs(darkCount * 20 - total * 10) / total * 10;
            return penalty;
        }

        /// <summary>Bits appended most significant first.</summary>
        private sealed class BitList
        {
            private readonly List<bool> bits = new List<bool>();
            public int Count { get { return bits.Count; } }
            public void Add(int value, int length)
            {
                for (int i = length - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0);
            }
            public byte[] ToBytes()
            {
                var bytes = new byte[bits.Count / 8];
                for (int i = 0; i < bits.Count; i++) if (bits[i]) bytes[i >> 3] |= (byte)(0x80 >> (i & 7));
                return bytes;
            }
        }
    }
}
