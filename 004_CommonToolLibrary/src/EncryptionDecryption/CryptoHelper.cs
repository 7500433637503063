using System;
using System.IO;
using System.Text;
using System.Security;
using System.Security.Cryptography;

namespace CommonToolLibrary.EncryptionDecryption
{
  /// <summary>
  /// Helper functions for symmetric encryption and decryption of streams, files, data and strings
  /// </summary>
  public static class CryptoHelper
  {
    /// <summary>
    /// The number of bytes to read at once, when encrypting or decrypting very large input data (stream)
    /// </summary>
    private const int READ_BLOCK_SIZE = 500000;

    /// <summary>
    /// A helper function that generates random salt of given size in bytes
    /// </summary>
    /// <param name="saltSize">The size of the salt to generate</param>
    /// <returns>Array of <code>byte</code> representing a random generated salt</returns>
    public static byte[] GenerateRandomSalt(AutoSaltSizes saltSize)
    {
      // The enum's numeric value is used as the salt length in bytes, so every AutoSaltSizes
      // member must equal a byte count.
      byte[] saltBytes = new byte[(int)saltSize];
      // chose as low level RNG as possibe
      using (RNGCryptoServiceProvider rndProv = new RNGCryptoServiceProvider())
      {
        // GetBytes fills the whole array with cryptographically strong random bytes.
        rndProv.GetBytes(saltBytes);
      }
      return saltBytes;
    }

    /// <summary>
    /// A generic encrypt stream function that can process data stream of any size
    /// </summary>
    /// <param name="password">The password used to generate the encryption key</param>
    /// <param name="salt">The salt used to increase the encryption security, see PKCS#5. Should be at least 8 bytes long</param>
    /// <param name="inputStream">The input (unencrypted) data stream, readonly</param>
    /// <param name="outputStream">The output (encrypted) data stream, writeable</param>
    /// <param name="algorithm">One of the <code>SymmetricCryptoAlgorithm</code> enumerator values</param>
    public static void EncryptStream(
      string password, 
      byte[] salt, 
      Stream inputStream, 
      Stream outputStream, 
      SymmetricCryptoAlgorithm algorithm = SymmetricCryptoAlgorithm.AES_256_CBC)
    {
      // The streams are checked before the key derivation runs, so bad streams fail without paying
      // for it.
      if (!inputStream.CanRead)
      {
        throw new IOException("The input stream has to support read");
      }
      if (!outputStream.CanWrite)
      {
        throw new IOException("The output stream has to support write");
      }
      // Length and Position need a seekable stream; a non-seekable one throws
      // NotSupportedException here. An empty remainder is rejected, while EncryptData accepts an
      // empty array.
      if (inputStream.Length - inputStream.Position <= 0)
      {
        throw new IOException("The input stream does not contain any readable data, based on position");
      }
      // The password, salt, algorithm and PKCS7 padding must match what DecryptStream is given, or
      // decryption fails.
      EncryptionBuffer encrBuffer = new EncryptionBuffer(password, salt, algorithm, PaddingMode.PKCS7);
      // read as much 500 000 bytes at a time
      byte[] inData = new byte[READ_BLOCK_SIZE];
      bool gotAllData = false;
      while (!gotAllData)
      {
        // Read may return fewer bytes than asked without being at the end; only 0 means the end.
        // So the last AddData call always carries 0 bytes with lastData set, and that call is what
        // pads and finishes the output.
        int bytesRead = inputStream.Read(inData, 0, inData.Length);
        gotAllData = (bytesRead == 0);
        encrBuffer.AddData(inData, 0, bytesRead, gotAllData);
        // get some data back
        byte[] outBuffer = encrBuffer.GetData();
        // Encrypted output is written after every chunk, so memory use stays at about one chunk.
        outputStream.Write(outBuffer, 0, outBuffer.Length);
      }
    }

    /// <summary>
    /// A generic decrypt stream function that can process data stream of any size
    /// </summary>
    /// <param name="password">The password used to generate the decryption key</param>
    /// <param name="salt">The salt used to increase the decryption security, should be the same that encrypted the input stream</param>
    /// <param name="inputStream">The input (encrypted) data stream, readonly</param>
    /// <param name="outputStream">The output (decrypted) data stream, writeable</param>
    /// <param name="algorithm">One of the <code>SymmetricCryptoAlgorithm</code> enumerator values</param>
    public static void DecryptStream(
      string password, 
      byte[] salt, 
      Stream inputStream, 
      Stream outputStream, 
      SymmetricCryptoAlgorithm algorithm = SymmetricCryptoAlgorithm.AES_256_CBC)
    {
      if (!inputStream.CanRead)
      {
        throw new IOException("The input stream has to support read");
      }
      if (!outputStream.CanWrite)
      {
        throw new IOException("The output stream has to support write");
      }
      if (inputStream.Length - inputStream.Position <= 0)
      {
        throw new IOException("The input stream does not contain any readable data, based on position");
      }
      DecryptionBuffer decrBuffer = 
        new DecryptionBuffer(password, salt, algorithm, PaddingMode.PKCS7);
      // read as much 500 000 bytes at a time
      byte[] inData = new byte[READ_BLOCK_SIZE];
      bool gotAllData = false;
      while (!gotAllData)
      {
        // Only a return of 0 ends the loop; short reads are simply added to the buffer.
        int bytesRead = inputStream.Read(inData, 0, inData.Length);
        gotAllData = (bytesRead == 0);
        // DecryptionBuffer transforms nothing until lastData is set. The whole ciphertext is held
        // in memory, and output is written only on the last pass.
        decrBuffer.AddData(inData, 0, bytesRead, gotAllData);
        // get some data back
        byte[] outBuffer = decrBuffer.GetData();
        outputStream.Write(outBuffer, 0, outBuffer.Length);
      }
    }

    /// <summary>
    /// Encrypt files (or file) function
    /// NOTE: The input and output files can't be the same file name
    /// </summary>
    /// <param name="password">The password used to generate the encryption key</param>
    /// <param name="salt">The salt used to increase the encryption security, see PKCS#5. Should be at least 8 bytes long</param>
    /// <param name="inputFileName">The fully qualitied path+file name to be encrypted</param>
    /// <param name="outputFileName">The fully qualitied path+file name to store the encrypted data</param>
    /// <param name="algorithm">One of the <code>SymmetricCryptoAlgorithm</code> enumerator values</param>
    public static void EncryptFile(
      string password, 
      byte[] salt, 
      string inputFileName, 
      string outputFileName, 
      SymmetricCryptoAlgorithm algorithm = SymmetricCryptoAlgorithm.AES_256_CBC)
    {
      // The input is opened first, so a missing input file throws before the output file is
      // created or truncated.
      using (FileStream inputStream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
      {
        using (FileStream outputStream = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
        {
          // pass the inout and out streams to the function above
          EncryptStream(password, salt, inputStream, outputStream, algorithm);
        }
      }
    }

    /// <summary>
    /// Decrypt files (or file) function
    /// NOTE: The input and output files can't be the same file name
    /// </summary>
    /// <param name="password">The password used to generate the decryption key</param>
    /// <param name="salt">The salt used to increase the decryption security, should be the same that encrypted the input file</param>
    /// <param name="inputFileName">The fully qualitied path+file name to be decrypted</param>
    /// <param name="outputFileName">The fully qualitied path+file name to store the decrypted data</param>
    /// <param name="algorithm">One of the <code>SymmetricCryptoAlgorithm</code> enumerator values</param>
    public static void DecryptFile(
      string password, 
      byte[] salt, 
      string inputFileName, 
      string outputFileName, 
      SymmetricCryptoAlgorithm algorithm = SymmetricCryptoAlgorithm.AES_256_CBC)
    {
      // The input is opened first, so a missing input file leaves any existing output file
      // untouched.
      using (FileStream inputStream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
      {
        using (FileStream outputStream = new FileStream(
          outputFileName, FileMode.Create, FileAccess.Write))
        {
          // pass the inout and out streams to the function above
          DecryptStream(password, salt, inputStream, outputStream, algorithm);
        }
      }
    }

    /// <summary>
    /// Encrypt data function
    /// </summary>
    /// <param name="password">The password used to generate the encryption key</param>
    /// <param name="salt">The salt used to increase the encryption security, see PKCS#5. Should be at least 8 bytes long</param>
    /// <param name="data">The to-be-encrypted data</param>
    /// <param name="algorithm">One of the <code>SymmetricCryptoAlgorithm</code> enumerator values</param>
    /// <returns>Array of <code>byte</code> with the encrypted data</returns>
    public static byte[] EncryptData(
      string password, 
      byte[] salt, 
      byte[] data, 
      SymmetricCryptoAlgorithm algorithm = SymmetricCryptoAlgorithm.AES_256_CBC)
    {
      EncryptionBuffer encrBuffer = new EncryptionBuffer(password, salt, algorithm, PaddingMode.PKCS7);
      // A single call with lastData set encrypts and pads everything. An empty array still yields
      // one full padding block, e.g. 16 bytes for a 16-byte block.
      encrBuffer.AddData(data, true);
      return encrBuffer.GetData();
    }

    /// <summary>
    /// Decrypt data function
    /// </summary>
    /// <param name="password">The password used to generate the decryption key</param>
    /// <param name="salt">The salt used to increase the decryption security, should be the same that encrypted the input data</param>
    /// <param name="data">The to-be-decrypted data</param>
    /// <param name="algorithm">One of the <code>SymmetricCryptoAlgorithm</code> enumerator values</param>
    /// <returns>Array of <code>byte</code> with the decrypted data</returns>
    public static byte[] DecryptData(
      string password, 
      byte[] salt, 
      byte[] data, 
      SymmetricCryptoAlgorithm algorithm = SymmetricCryptoAlgorithm.AES_256_CBC)
    {
      DecryptionBuffer decrBuffer = new DecryptionBuffer(password, salt, algorithm, PaddingMode.PKCS7);
      // The whole ciphertext goes in as the last batch, so the padding is checked and removed in
      // this one call.
      decrBuffer.AddData(data, true);
      return decrBuffer.GetData();
    }

    /// <summary>
    /// Encrypt Unicode string function
    /// </summary>
    /// <param name="password">The password used to generate the encryption key</param>
    /// <param name="salt">The salt used to increase the encryption security, see PKCS#5. Should be at least 8 bytes long</param>
    /// <param name="strData">The to-be-encrypted string</param>
    /// <param name="algorithm">One of the <code>SymmetricCryptoAlgorithm</code> enumerator values</param>
    /// <returns>Base64 string with the encrypted data</returns>
    public static string EncryptString(
      string password,
      byte[] salt,
      string strData,
      SymmetricCryptoAlgorithm algorithm = SymmetricCryptoAlgorithm.AES_256_CBC)
    {
      // Encoding.Unicode is UTF-16 little endian, so "abc" becomes 6 bytes. With a 16-byte block
      // that pads to 16 encrypted bytes, which is 24 Base64 characters.
      byte[] utfData = Encoding.Unicode.GetBytes(strData);
      return Convert.ToBase64String(EncryptData(password, salt, utfData, algorithm));
    }

    /// <summary>
    /// Decrypt Unicode string function
    /// </summary>
    /// <param name="password">The password used to generate the decryption key</param>
    /// <param name="salt">The salt used to increase the decryption security, should be the same that encrypted the input string</param>
    /// <param name="strData">The to-be-decrypted Base64 string</param>
    /// <param name="algorithm">One of the <code>SymmetricCryptoAlgorithm</code> enumerator values</param>
    /// <returns>String with the decrypted Unicode data</returns>
    public static string DecryptString(
      string password,
      byte[] salt,
      string strData,
      SymmetricCryptoAlgorithm algorithm = SymmetricCryptoAlgorithm.AES_256_CBC)
    {
      // Input that is not valid Base64 throws FormatException before any decryption.
      byte[] decodedData = Convert.FromBase64String(strData);
      byte[] decrData = DecryptData(password, salt, decodedData, algorithm);
      // This must use the same encoding as EncryptString, or the text comes back garbled.
      return Encoding.Unicode.GetString(decrData);
    }
  }
}
