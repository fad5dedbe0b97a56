/*
 * Checks that EpochCrypto round-trips text, including punctuation and a non-ASCII letter, with
 * ciphertext that differs from the input, and that empty or null input yields null from both
 * methods.
 */
using RALROVO.Crypto;
using Xunit;

namespace CyroRex.Tests
{
    public class EpochCryptoTests
    {
        [Fact]
        public void EncryptedTextComesBackWhole()
        {
            string encrypted = EpochCrypto.GetEncryptedString("field crew 7: pole 42/ü");

            Assert.NotEqual("field crew 7: pole 42/ü", encrypted);
            Assert.Equal("field crew 7: pole 42/ü", EpochCrypto.GetDecryptedString(encrypted));
        }

        [Fact]
        public void EmptyInputGivesNull()
        {
            Assert.Null(EpochCrypto.GetEncryptedString(""));
            Assert.Null(EpochCrypto.GetDecryptedString(null));
        }
    }
}
