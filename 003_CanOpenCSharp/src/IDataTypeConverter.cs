using System;
using System.Linq;

namespace CanOpenCSharp
{
   /// <summary>
   /// An interface wrapper for the serialization and conversion of the CanOpen Data Types.
   /// </summary>
   public interface IDataTypeConverter
   {
      /// <summary>
      /// Returns the name of the Data Type.
      /// </summary>
      string TypeName { get; }

      /// <summary>
      /// Returns the hexadecimal index of the Data Type.
      /// </summary>
      ushort TypeIndex { get; }

      /// <summary>
      /// Initializes the value from an array of bytes using a native-dependent endianess.
      /// </summary>
      /// <param name="bytes">An array of bytes representing the non-serialized data type value.</param>
      /// <returns>True or false depending on whether the operation was successful.</returns>
      bool Deserialize(byte[] bytes);

      /// <summary>
      /// Initialized the value from an array of bytes starting at a specific index using a native-dependent endianess.
      /// </summary>
      /// <param name="bytes">An array of bytes representing the non-serialized data type value.</param>
      /// <param name="startingIndex">An index to offset the reading of the input array of bytes.</param>
      /// <returns>True or false depending on whether the operation was successful.</returns>
      bool Deserialize(byte[] bytes, int startingIndex);

      /// <summary>
      /// Serializes this data type value into an array of bytes using a native-dependent endianess.
      /// </summary>
      /// <returns>An array of bytes forming the non-serialized data value.</returns>
      byte[] Serialize();

      /// <summary>
      /// Converts a string into the specific type of the desired data type converter.
      /// </summary>
      /// <param name="s">The string value to convert</param>
      /// <returns>The CanOpen Data Type value as an object.</returns>
      object Parse(string s);
   }
}
