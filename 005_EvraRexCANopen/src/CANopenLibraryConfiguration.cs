using System.Runtime.CompilerServices;

///
/// Library configuration
///
namespace EvraRex.CANopen
{
    /// <summary>
    /// Holds settings that apply to the whole native library rather than one object.
    /// </summary>
    public class CANopenLibraryConfiguration
    {
        /// Choose a CAN Adapter.
        /// \param userAdapter User having id corresponding to the interface adapted
        public static void SetAdapter(CanAdapter userAdapter)
        {
            // Values are cast one-to-one to the native adapter type, so both enums must keep the
            // same numbering.
            Module1.setAdapter((canAdapter)userAdapter);
        }

    }

}
