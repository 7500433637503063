/*
 * Round-trip tests for CryptoHelper's password-and-salt encryption of strings, byte arrays, files
 * and streams, plus its argument checks and the DecryptionBuffer that hands out decrypted bytes in
 * pieces. All tests share one password and one salt, generated once for the class. Data gives
 * repeatable input by seeding Random with the requested length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonToolLibrary;
using CommonToolLibrary.EncryptionDecryption;
using Xunit;

namespace Tests
{
    public class CryptoTests
    {
        const string Pw = "correct horse";
        /// <summary>
        /// Static, so one random salt serves every test in the run. The refusal test shows that a
        /// seven-byte salt is rejected while this one is accepted.
        /// </summary>
        static readonly byte[] Salt = CryptoHelper.GenerateRandomSalt(AutoSaltSizes.Salt128);

        /// <summary>
        /// The same length always yields the same bytes, so a failing case can be reproduced.
        /// </summary>
        static byte[] Data(int n) { var d = new byte[n]; new Random(n).NextBytes(d); return d; }

        [Fact]
        public void StringRoundTrip()
        {
            string enc = CryptoHelper.EncryptString(Pw, Salt, "Grüße, world");
            Assert.NotEqual("Grüße, world", enc);
            Assert.Equal("Grüße, world", CryptoHelper.DecryptString(Pw, Salt, enc));
        }

        public static IEnumerable<object[]> Algorithms() =>
            Enum.GetValues(typeof(SymmetricCryptoAlgorithm)).Cast<object>().Select(a => new[] { a });

        [Theory, MemberData(nameof(Algorithms))]
        public void EveryAlgorithmRoundTrips(SymmetricCryptoAlgorithm alg)
        {
            // 37 bytes ends on a partial block for both 8-byte and 16-byte block ciphers (37 =
            // 2×16 + 5 = 4×8 + 5), and 64 fills whole blocks for both.
            foreach (int n in new[] { 37, 64 }) // partial and whole last block
            {
                byte[] plain = Data(n);
                byte[] enc = CryptoHelper.EncryptData(Pw, Salt, plain, alg);
                // Only the first n bytes are compared, so a ciphertext longer than the plaintext
                // cannot make the check pass on length alone.
                Assert.NotEqual(plain, enc.Take(n));
                Assert.Equal(plain, CryptoHelper.DecryptData(Pw, Salt, enc, alg));
            }
        }

        [Fact]
        public void WrongPasswordDoesNotRevealPlainText()
        {
            byte[] plain = Data(100);
            byte[] enc = CryptoHelper.EncryptData(Pw, Salt, plain);
            // Decryption must return data rather than throw, and that data must differ from the
            // plaintext.
            Assert.NotEqual(plain, CryptoHelper.DecryptData("wrong password", Salt, enc));
        }

        [Fact]
        public void ShortPasswordOrSaltIsRefused()
        {
            // Pw is 13 characters and is accepted, while seven characters is refused.
            Assert.Throws<ArgumentException>(() => CryptoHelper.EncryptString("1234567", Salt, "x"));
            Assert.Throws<ArgumentException>(() => CryptoHelper.EncryptString(Pw, new byte[7], "x"));
            // Decryption applies the same salt-length check as encryption.
            Assert.Throws<ArgumentException>(() => CryptoHelper.DecryptData(Pw, new byte[7], new byte[16]));
        }

        [Fact]
        public void RandomSaltHasRequestedLength()
        {
            Assert.Equal(64, CryptoHelper.GenerateRandomSalt(AutoSaltSizes.Salt512).Length);
            // Two separate calls must not produce the same salt.
            Assert.NotEqual(CryptoHelper.GenerateRandomSalt(AutoSaltSizes.Salt64), CryptoHelper.GenerateRandomSalt(AutoSaltSizes.Salt64));
        }

        [Fact]
        public void FileRoundTrip()
        {
            // GetTempFileName creates each file empty, so encrypting and decrypting write over
            // existing files. The finally block removes all three even when an assertion fails.
            string plain = Path.GetTempFileName(), enc = Path.GetTempFileName(), dec = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(plain, Data(5000));
                CryptoHelper.EncryptFile(Pw, Salt, plain, enc);
                CryptoHelper.DecryptFile(Pw, Salt, enc, dec);
                Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(dec));
            }
            finally { File.Delete(plain); File.Delete(enc); File.Delete(dec); }
        }

        /// <summary>A stream whose Read returns at most maxRead bytes, as Stream.Read may.</summary>
        class ShortReadStream : MemoryStream
        {
            readonly int m_maxRead;
            public ShortReadStream(byte[] data, int maxRead) : base(data) { m_maxRead = maxRead; }
            /// <summary>
            /// Caps every read at m_maxRead, so the stream code must loop on the count Read returns
            /// and not assume a full buffer.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, m_maxRead));
        }

        [Theory]
        [InlineData(int.MaxValue)] // full 500000-byte reads, then a short last one
        [InlineData(100000)]       // every read short of the block
        public void StreamLargerThanReadBlockRoundTrips(int maxRead)
        {
            // With full reads, 1200003 bytes arrive as 500000, 500000 and 200003. With the 100000
            // cap they take thirteen reads, the last one 3 bytes long.
            byte[] plain = Data(1200003);
            var enc = new MemoryStream();
            CryptoHelper.EncryptStream(Pw, Salt, new ShortReadStream(plain, maxRead), enc);
            var dec = new MemoryStream();
            // The ciphertext is read back through the same capped stream, so decryption is also
            // tested with short reads.
            CryptoHelper.DecryptStream(Pw, Salt, new ShortReadStream(enc.ToArray(), maxRead), dec);
            // The length is checked first, so a truncated or padded result fails with a clear
            // message before the full comparison.
            Assert.Equal(plain.Length, dec.Length);
            Assert.Equal(plain, dec.ToArray());
        }

        [Fact]
        public void DecryptionBufferHandsOutDataInPieces()
        {
            byte[] plain = Data(40);
            var buffer = new DecryptionBuffer(Pw, Salt);
            buffer.AddData(CryptoHelper.EncryptData(Pw, Salt, plain), true);
            var got = new List<byte>();
            // The loop stops on an empty array, so GetData must return an empty array, not null,
            // once the buffer is drained.
            for (byte[] piece; (piece = buffer.GetData(16)).Length > 0;)
                got.AddRange(piece);
            Assert.Equal(plain, got);
        }
    }
}
