using System.IO;

namespace CANOpenManager.Components
{
    /// <summary>
    /// Defines a component capable of generating the OD structures, and loading OD files.
    /// </summary>
    public interface IODCreator
    {
        /// <summary>
        /// The return value reports success; the stream stays owned by the caller.
        /// </summary>
        bool Load(Stream file, ObjectDictionary objectDictionary);
        bool Save(Stream file, ObjectDictionary objectDictionary);
    }
}
