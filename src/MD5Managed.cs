/*
 * Computes MD5 digests incrementally. HashCore buffers input into 64-byte blocks and runs
 * Transform on each full one. HashFinal pads the last block, feeds the padding through HashCore
 * and reads the digest out of the four state words. Initialize resets the state and counters and
 * is what the constructor calls. The shared sine table is filled once, by the static constructor.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// MD5 (RFC 1321) as a HashAlgorithm, since Silverlight has none. The running state is held in an
/// ABCDStruct.
/// </summary>
public class MD5Managed : HashAlgorithm
{
    /// <summary>
    /// Shift amounts, four for each of the four rounds.
    /// </summary>
    private static readonly int[] _shifts = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };

    /// <summary>
    /// The sine table: the integer part of 2^32 * abs(sin(i + 1)).
    /// </summary>
    private static readonly uint[] _sines = new uint[64];

    private ABCDStruct _abcd;
    private byte[] _block = new byte[64];
    private int _blockLength;
    /// <summary>
    /// Counts every byte passed to HashCore; HashFinal turns it into the bit length.
    /// </summary>
    private long _length;

    static MD5Managed()
    {
        for (int i = 0; i < 64; i++)
        {
            _sines[i] = (uint)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
        }
    }

    public MD5Managed()
    {
        HashSizeValue = 128;
        Initialize();
    }

    public override void Initialize()
    {
        _abcd.A = 0x67452301;
        _abcd.B = 0xefcdab89;
        _abcd.C = 0x98badcfe;
        _abcd.D = 0x10325476;
        _blockLength = 0;
        _length = 0;
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        _length += cbSize;
        while (cbSize > 0)
        {
            // Takes only what still fits in the block. For example, 100 bytes into an empty block
            // hash one block of 64 and leave 36 buffered.
            int n = Math.Min(64 - _blockLength, cbSize);
            Buffer.BlockCopy(array, ibStart, _block, _blockLength, n);
            _blockLength += n;
            ibStart += n;
            cbSize -= n;
            if (_blockLength == 64)
            {
                Transform();
                _blockLength = 0;
            }
        }
    }

    protected override byte[] HashFinal()
    {
        // 0x80, zeros up to 56 bytes into a block, then the message length in bits, low byte first.
        long bits = _length * 8;
        // The padding leaves room for 8 length bytes at the end of a block. With 3 bytes buffered,
        // 61 bytes of padding fill one block; with 56 buffered, 0x80 plus the length no longer
        // fit, so 72 bytes span two blocks. bits was read before this padding is counted into
        // _length.
        byte[] padding = new byte[(_blockLength < 56 ? 64 : 128) - _blockLength];
        padding[0] = 0x80;
        for (int i = 0; i < 8; i++)
        {
            padding[padding.Length - 8 + i] = (byte)(bits >> (8 * i));
        }
        HashCore(padding, 0, padding.Length);

        uint[] words = { _abcd.A, _abcd.B, _abcd.C, _abcd.D };
        byte[] hash = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            hash[i] = (byte)(words[i / 4] >> (8 * (i % 4)));
        }
        return hash;
    }

    private void Transform()
    {
        uint[] x = new uint[16];
        for (int i = 0; i < 16; i++)
        {
            // Words are read little-endian: bytes 01 02 03 04 give 0x04030201.
            x[i] = (uint)(_block[i * 4] | _block[i * 4 + 1] << 8 | _block[i * 4 + 2] << 16 | _block[i * 4 + 3] << 24);
        }

        uint a = _abcd.A, b = _abcd.B, c = _abcd.C, d = _abcd.D;
        for (int i = 0; i < 64; i++)
        {
            uint f;
            int g;
            if (i < 16)
            {
                f = (b & c) | (~b & d);
                g = i;
            }
            else if (i < 32)
            {
                f = (d & b) | (~d & c);
                g = (5 * i + 1) % 16;
            }
            else if (i < 48)
            {
                f = b ^ c ^ d;
                g = (3 * i + 5) % 16;
            }
            else
            {
                f = c ^ (b | ~d);
                g = (7 * i) % 16;
            }
            uint sum = a + f + _sines[i] + x[g];
            // Each round cycles through its own four shifts. For example, step 21 is round 2,
            // position 1, which gives shift 9.
            int s = _shifts[(i / 16) * 4 + i % 4];
            a = d;
            d = c;
            c = b;
            b = b + ((sum << s) | (sum >> (32 - s)));
        }

        _abcd.A += a;
        _abcd.B += b;
        _abcd.C += c;
        _abcd.D += d;
    }
}
