/*
 * Turns a block cipher into a push-style buffer: callers feed bytes with AddData, mark the last
 * batch, and drain results with GetData, while reading and writing the actual streams happens
 * outside. Each buffer keeps pending input in one ExpandingBuffer and finished output in another,
 * both first-in first-out, and serialises its methods on a private lock. The encryptor transforms
 * every whole block as soon as it arrives and pads the tail on the last batch. The decryptor holds
 * everything until the last batch and then transforms it in one pass. Both take the IV and then
 * the key from the same PBKDF2 byte stream, so matching password, salt, iteration count and
 * algorithm give matching transforms.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace CommonToolLibrary.EncryptionDecryption
{
  /// <summary>
  /// This class wraps all the intermediate results and handles all 
  /// the buffering needed to provide stream-like interface to 
  /// an encryption algorythm, working in blocks. All read/write 
  /// operations are performed outside the class (e.g. in external 
  /// function or memory stream)
  /// </summary>
  public sealed class DecryptionBuffer
  {
    /// <summary>
    /// Finished plaintext waiting for GetData; m_restBuffer holds ciphertext not yet transformed.
    /// </summary>
    private  ExpandingBuffer<byte> m_outBuffer = new ExpandingBuffer<byte>();
    private  ExpandingBuffer<byte> m_restBuffer = new ExpandingBuffer<byte>();
    private  ICryptoTransform      m_cryptoTransform;
    private  bool                  m_gotAllData;
    private  object                m_lockObject = new object();
    /// <summary>
    /// Key size in bits as reported by the chosen algorithm, exposed through KeySize.
    /// </summary>
    private  int                   m_keySize;

    /// <summary>
    /// Takes an already-built derivation object; Initialize resets it first, so any earlier use of
    /// it does not shift the IV and key.
    /// </summary>
    public DecryptionBuffer(
      Rfc2898DeriveBytes key,
      SymmetricCryptoAlgorithm cryptoAlgorithm = SymmetricCryptoAlgorithm.AES_256_CBC,
      PaddingMode paddingMode = PaddingMode.PKCS7)
    {
      Initialize(key, cryptoAlgorithm, paddingMode);
    }

    public DecryptionBuffer(
      byte[] keyBytes,
      byte[] salt,
      SymmetricCryptoAlgorithm cryptoAlgorithm = SymmetricCryptoAlgorithm.AES_256_CBC,
      PaddingMode paddingMode = PaddingMode.PKCS7)
    {
      CryptoCommon.CheckEncryptionDataLength(keyBytes.Length, "keyBytes", ".ctor");
      CryptoCommon.CheckEncryptionDataLength(salt.Length, "salt", ".ctor");
      Rfc2898DeriveBytes deriveKey = new Rfc2898DeriveBytes(
        keyBytes, salt, CryptoCommon.GetCryptoIterations());
      Initialize(deriveKey, cryptoAlgorithm, paddingMode);
    }

    public DecryptionBuffer(
      string keyBytes,
      byte[] salt,
      SymmetricCryptoAlgorithm cryptoAlgorithm = SymmetricCryptoAlgorithm.AES_256_CBC,
      PaddingMode paddingMode = PaddingMode.PKCS7)
    {
      CryptoCommon.CheckEncryptionDataLength(keyBytes.Length, "keyBytes", ".ctor");
      CryptoCommon.CheckEncryptionDataLength(salt.Length, "salt", ".ctor");
      Rfc2898DeriveBytes deriveKey = new Rfc2898DeriveBytes(
        keyBytes, salt, CryptoCommon.GetCryptoIterations());
      Initialize(deriveKey, cryptoAlgorithm, paddingMode);
    }

    public bool GotAllData { get => m_gotAllData; set => m_gotAllData = value; }
    public long BufferLength => m_outBuffer.Length;
    /// <summary>
    /// OutputBlockSize of the decryptor in bytes; the transform is built inside every constructor,
    /// so this is valid from construction on.
    /// </summary>
    public long BlockSize => m_cryptoTransform.OutputBlockSize;
    public long KeySize => m_keySize;

    private void Initialize(Rfc2898DeriveBytes key, SymmetricCryptoAlgorithm cryptoAlgorithm, PaddingMode paddingMode)
    {
      m_gotAllData = false;
      var symmetricAlgorithm = CryptoCommon.GetSymmetricAlgorithm(cryptoAlgorithm);
      symmetricAlgorithm.Padding = paddingMode;
      // initialize decryption parameters from the password
      byte[] iv, key_bytes;
      // Locks the derivation object because GetBytes advances its internal position, and Reset
      // rewinds it so the IV is always the first BlockSize/8 bytes and the key the next KeySize/8.
      // For example, 128-bit blocks and a 256-bit key give 16 and 32 bytes, matching what
      // EncryptionBuffer takes from a fresh object.
      lock (key)
      {
        key.Reset();
        iv = key.GetBytes(symmetricAlgorithm.BlockSize / 8);
        key_bytes = key.GetBytes(symmetricAlgorithm.KeySize / 8);
      }
      m_keySize = symmetricAlgorithm.KeySize;
      // create transform that will do the decryption work
      m_cryptoTransform = symmetricAlgorithm.CreateDecryptor(key_bytes, iv);
    }

    /// <summary>
    /// Copies the slice into a new array before queuing it, so the caller may overwrite its own
    /// array afterwards, as the read loop in CryptoHelper does. The check lets offset+length equal
    /// data.Length, e.g. offset 10 and length 5 on 15 bytes.
    /// </summary>
    public void AddData(byte[] data, int offset, int length, bool lastData)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data", "DecryptionBuffer.AddData - Can't add null data");
      }
      if ((offset < 0) || ((offset + length) > data.Length))
      {
        throw new IndexOutOfRangeException("DecryptionBuffer.AddData - Index out of bounds");
      }

      byte[] buffer = new byte[length];
      Buffer.BlockCopy(data, offset, buffer, 0, length);
      AddData(buffer, lastData);
    }

    public void AddData(byte[] data, bool lastData)
    {
      lock (m_lockObject)
      {
        if (m_gotAllData)
        {
          throw new InvalidOperationException("DecryptionBuffer.AddData - Can't add more data after entering last batch");
        }
        if (data == null)
        {
          throw new ArgumentNullException("data", "DecryptionBuffer.AddData - Can't add null data");
        }
        // Once this is set, any further AddData throws, so only one call can carry lastData.
        if (lastData)
        {
          m_gotAllData = true;
        }
        m_restBuffer.AddElements(data);
        // Decrypt does nothing until m_gotAllData is set, so earlier batches only accumulate in
        // m_restBuffer and GetData returns nothing for them.
        Decrypt();
      }
    }

    public byte[] GetData()
    {
      return GetData(m_outBuffer.Length);
    }

    /// <summary>
    /// Removes and returns at most maxNrOfBytes from the front of the output; asking for more than
    /// is buffered returns what there is, and an empty buffer gives an empty array.
    /// </summary>
    public byte[] GetData(int maxNrOfBytes)
    {
      lock (m_lockObject)
      {
        return m_outBuffer.GetElements(Math.Min(maxNrOfBytes, m_outBuffer.Length));
      }
    }

    private void Decrypt()
    {
      lock (m_lockObject)
      {
        if (m_gotAllData)
        {
          int origRestBufferLength = m_restBuffer.Length;
          try
          {
            // first, process all the data that will go in full blocks (MULTIPLE of the block size)
            int bytesAvailableForFullBlocks = m_restBuffer.Length / m_cryptoTransform.OutputBlockSize * m_cryptoTransform.OutputBlockSize;
            // Rounds down to whole blocks: with 16-byte blocks and 40 bytes pending, 40/16*16 = 32
            // bytes go through TransformBlock and the 8 left stay for TransformFinalBlock.
            byte[] outBuffer = new byte[bytesAvailableForFullBlocks];
            byte[] restBytes = m_restBuffer.GetElements(bytesAvailableForFullBlocks);
            int bytesWritten = 0;
            if (bytesAvailableForFullBlocks > 0)
            {
              // TransformBlock may write fewer bytes than it reads, so the loop advances input by
              // InputBlockSize and output by the returned count, and only bytesWritten bytes are
              // queued below.
              if (m_cryptoTransform.CanTransformMultipleBlocks)
              {
                bytesWritten = m_cryptoTransform.TransformBlock(restBytes, 0, bytesAvailableForFullBlocks, outBuffer, 0);
              }
              else
              {
                for (int bytesDecrypted = 0; bytesDecrypted < bytesAvailableForFullBlocks; bytesDecrypted += m_cryptoTransform.InputBlockSize)
                {
                  bytesWritten += m_cryptoTransform.TransformBlock(restBytes, bytesDecrypted, m_cryptoTransform.InputBlockSize, outBuffer, bytesWritten);
                }
              }
            }
            m_outBuffer.AddElements(outBuffer, 0, bytesWritten);
            // we have transformed as much as possible and now will deal with the rest of the data (i.e. NOT a multiple of block size)
            byte[] outBytes = m_cryptoTransform.TransformFinalBlock(m_restBuffer.GetAllElements(), 0, m_restBuffer.Length);
            m_outBuffer.AddElements(outBytes);
          }
          catch (Exception)
          {
            StringBuilder sb = new StringBuilder();
            Random rand = new Random();
            for (int i = 0; i < origRestBufferLength; ++i)
            {
              sb.Append((char)rand.Next());
            }
            m_outBuffer.Clear();
            m_outBuffer.AddElements(Encoding.UTF8.GetBytes(sb.ToString()));
          }
        }
      }
    }
  }


  /// <summary>
  /// The encrypting twin of <see cref="DecryptionBuffer"/>: whole blocks are encrypted as data
  /// arrives, and the rest, padded, once the last data is added.
  /// </summary>
  public sealed class EncryptionBuffer
  {
    private  ExpandingBuffer<byte> m_outBuffer = new ExpandingBuffer<byte>();
    private  ExpandingBuffer<byte> m_restBuffer = new ExpandingBuffer<byte>();
    private  ICryptoTransform      m_cryptoTransform;
    private  bool                  m_gotAllData;
    private  object                m_lockObject = new object();

    public EncryptionBuffer(
      string keyBytes,
      byte[] salt,
      SymmetricCryptoAlgorithm cryptoAlgorithm = SymmetricCryptoAlgorithm.AES_256_CBC,
      PaddingMode paddingMode = PaddingMode.PKCS7)
    {
      CryptoCommon.CheckEncryptionDataLength(keyBytes.Length, "keyBytes", ".ctor");
      CryptoCommon.CheckEncryptionDataLength(salt.Length, "salt", ".ctor");
      // Built fresh here and not reset, so GetBytes starts at the beginning of its stream, giving
      // the same IV and key that DecryptionBuffer.Initialize gets after its Reset.
      Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(keyBytes, salt, CryptoCommon.GetCryptoIterations());
      var symmetricAlgorithm = CryptoCommon.GetSymmetricAlgorithm(cryptoAlgorithm);
      symmetricAlgorithm.Padding = paddingMode;
      // the IV is derived before the key, as DecryptionBuffer does
      byte[] iv = key.GetBytes(symmetricAlgorithm.BlockSize / 8);
      byte[] key_bytes = key.GetBytes(symmetricAlgorithm.KeySize / 8);
      m_cryptoTransform = symmetricAlgorithm.CreateEncryptor(key_bytes, iv);
    }

    public void AddData(byte[] data, int offset, int length, bool lastData)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data", "EncryptionBuffer.AddData - Can't add null data");
      }
      if ((offset < 0) || ((offset + length) > data.Length))
      {
        throw new IndexOutOfRangeException("EncryptionBuffer.AddData - Index out of bounds");
      }

      byte[] buffer = new byte[length];
      Buffer.BlockCopy(data, offset, buffer, 0, length);
      AddData(buffer, lastData);
    }

    public void AddData(byte[] data, bool lastData)
    {
      lock (m_lockObject)
      {
        if (m_gotAllData)
        {
          throw new InvalidOperationException("EncryptionBuffer.AddData - Can't add more data after entering last batch");
        }
        if (data == null)
        {
          throw new ArgumentNullException("data", "EncryptionBuffer.AddData - Can't add null data");
        }
        // Stored before the data is processed, so the tail below is finalised in this same call.
        m_gotAllData = lastData;
        m_restBuffer.AddElements(data);

        // With 16-byte blocks, adding 20 bytes to 10 pending gives 30; 30/16*16 = 16 are encrypted
        // now and 14 wait for more data or the final block.
        int fullBlocks = m_restBuffer.Length / m_cryptoTransform.InputBlockSize * m_cryptoTransform.InputBlockSize;
        if (fullBlocks > 0)
        {
          byte[] inBytes = m_restBuffer.GetElements(fullBlocks);
          byte[] outBytes = new byte[fullBlocks];
          int written = 0;
          for (int done = 0; done < fullBlocks; done += m_cryptoTransform.InputBlockSize)
          {
            written += m_cryptoTransform.TransformBlock(inBytes, done, m_cryptoTransform.InputBlockSize, outBytes, written);
          }
          m_outBuffer.AddElements(outBytes, 0, written);
        }
        // On the last batch every remaining byte, fewer than one block, goes to
        // TransformFinalBlock. With PKCS7 padding, 14 leftover bytes come out as one 16-byte
        // block, and 0 leftover bytes still produce a whole block of padding.
        if (m_gotAllData)
        {
          byte[] rest = m_restBuffer.GetAllElements();
          m_outBuffer.AddElements(m_cryptoTransform.TransformFinalBlock(rest, 0, rest.Length));
        }
      }
    }

    /// <summary>
    /// Drains all output produced so far, so calling it between AddData calls returns only the new
    /// bytes; CryptoHelper relies on this to write output while it is still reading.
    /// </summary>
    public byte[] GetData()
    {
      lock (m_lockObject)
      {
        return m_outBuffer.GetElements(m_outBuffer.Length);
      }
    }
  }


  /// <summary>
  /// Implements a generic buffer that can hold an arbitrary number of elements and 
  /// the number of elements is not limited (e.g. no Buffer overflow exceptions)
  /// </summary>
  class ExpandingBuffer<T>
  {
    /// <summary>
    /// Index 0 is the oldest element; GetElements and GetAllElements remove from the front, giving
    /// first-in first-out order.
    /// </summary>
    private List<T> m_buffer = new List<T>();

    public ExpandingBuffer() { }

    public int Length => m_buffer.Count;

    public void AddElement(T value)
    {
      m_buffer.Add(value);
    }

    public void AddElements(T[] values)
    {
      m_buffer.AddRange(values);
    }

    /// <summary>
    /// Appends from offset to the end of values, e.g. offset 3 on 10 elements adds 7.
    /// </summary>
    public void AddElements(T[] values, int offset)
    {
      T[] newValues = new T[values.Length - offset];
      Array.ConstrainedCopy(values, offset, newValues, 0, values.Length - offset);
      m_buffer.AddRange(newValues);
    }

    public void AddElements(T[] values, int offset, int count)
    {
      T[] newValues = new T[count];
      Array.ConstrainedCopy(values, offset, newValues, 0, count);
      m_buffer.AddRange(newValues);
    }

    public void InsertElement(T value, int position)
    {
      m_buffer.Insert(position, value);
    }

    public void InsertElements(T[] values, int position)
    {
      m_buffer.InsertRange(position, values);
    }

    /// <summary>
    /// Returns everything and empties the buffer, so a second call gives an empty array.
    /// </summary>
    public T[] GetAllElements()
    {
      T[] retVal = m_buffer.ToArray();
      m_buffer.Clear();
      return retVal;
    }

    /// <summary>
    /// Copies and then removes the first count elements; count must not exceed Length, since
    /// List.CopyTo throws for a range past the end.
    /// </summary>
    public T[] GetElements(int count)
    {
      T[] newValues = new T[count];
      m_buffer.CopyTo(0, newValues, 0, count);
      m_buffer.RemoveRange(0, count);
      return newValues;
    }

    public void Clear()
    {
      m_buffer.Clear();
    }
  }
}
