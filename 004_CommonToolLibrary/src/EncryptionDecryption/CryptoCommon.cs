using System;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace CommonToolLibrary.EncryptionDecryption
{
    /// <summary>
    /// Contains methods common to all Cryptography within the application
    /// </summary>
    internal static class CryptoCommon
    {

        private const int MINIMUM_DATA_LENGTH = 8; // this is DES crypto key size and IV size, so same or larger is required

        private const int CRYPTO_ITERATIONS = 7;

        /// <summary>
        /// Gets the number of crypto iterations.
        /// </summary>
        /// <returns></returns>
        internal static int GetCryptoIterations()
        {
            return CRYPTO_ITERATIONS;
        }

        /// <summary>
        /// Gets the symmetric algorithm.
        /// </summary>
        /// <param name="cryptoAlg"></param>
        /// <returns></returns>
        public static SymmetricAlgorithm GetSymmetricAlgorithm(SymmetricCryptoAlgorithm cryptoAlg)
        {
            SymmetricAlgorithm symmetricAlg;
            
            // The enum name carries the settings, split on '_': algorithm, key size in bits,
            // cipher mode, and for Rijndael a fourth part with the block size. A name with fewer
            // parts throws IndexOutOfRangeException.
            string[] parts = cryptoAlg.ToString().Split('_');
            
            switch (parts[0])
            {
                case "AES":
                    symmetricAlg = new AesCryptoServiceProvider();
                    break;
                   
                case "Rijndael":
                    symmetricAlg = new RijndaelManaged();
                    // Block size is set right after creation, before KeySize and Mode are applied
                    // below.
                    symmetricAlg.BlockSize = int.Parse(parts[3]);
                    break;
                   
                case "RC2":
                    symmetricAlg = new RC2CryptoServiceProvider();
                    break;
                  
                case "DES":
                    symmetricAlg = new DESCryptoServiceProvider();
                    break;
                    
                case "TripleDES":
                    symmetricAlg = new TripleDESCryptoServiceProvider();
                    break;
                    
                default:
                    throw new ArgumentException("Invalid SymmetricAlgorithm");
            }
            
            // KeySize must be legal for the chosen provider or the setter throws
            // CryptographicException. parts[2] must match a CipherMode name exactly or Enum.Parse
            // throws ArgumentException.
            symmetricAlg.KeySize = int.Parse(parts[1]);
            symmetricAlg.Mode = (CipherMode)Enum.Parse(typeof(CipherMode), parts[2]);
            
            return symmetricAlg;
        }

        /// <summary>
        /// Checks the encryption data length.
        /// </summary>
        /// <param name="length">The length.</param>
        /// <param name="debugParameterName">Name of the debug parameter.</param>
        /// <param name="debugMethodName">Name of the debug method.</param>
        /// <exception cref="ArgumentException"></exception>
        public static void CheckEncryptionDataLength(int length, string debugParameterName, [CallerMemberName] string debugMethodName = null)
        {
            // When the caller omits debugMethodName, the compiler fills in the calling member's
            // name.
            if (length < MINIMUM_DATA_LENGTH)
            {
                // The 8 in this message is hard-coded; keep it equal to MINIMUM_DATA_LENGTH.
                throw new ArgumentException(string.Format("Parameter: {0}, Method: {1}, value length is less than required length of 8 bytes", debugParameterName, debugMethodName));                 
            }
        }
    }
}
