using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using System.ComponentModel;

namespace CanOpenCSharp
{
    /// <summary>
    /// Extension helpers for range checks, angle and hex conversion, bit flags and WinForms
    /// controls.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Methods for setting the watermark (cue banner text) for editor boxes (winforms)
        /// </summary>
        private const int ECM_FIRST = 0x1500;
        /// <summary>
        /// Sent to an edit control, this message shows the lParam string as grey hint text while
        /// the box is empty.
        /// </summary>
        private const int EM_SETCUEBANNER = ECM_FIRST + 1;

        /// <summary>
        /// Two SendMessage overloads are declared here; the argument types pick which one is
        /// called, so the uint/string and int/bool signatures must stay distinct.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, uint wParam,
            [MarshalAs(UnmanagedType.LPWStr)] string lParam);

        /// Clamps a value between a minimum and a maximum
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            // If min is greater than max, no value passes through: values below min return min and
            // all others return max.
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        /// Same as clamp, except only returns parameter if parameter is greater than minimum
        public static T ClampMin<T>(this T val, T min) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0) return min;
            else return val;
        }

        /// Same as clamp, except only returns parameter if parameter is less than maximum
        public static T ClampMax<T>(this T val, T max) where T : IComparable<T>
        {
            if (val.CompareTo(max) > 0) return max;
            else return val;
        }

        /// <summary>
        /// Both bounds are inclusive, so 5.IsBetween(1, 5) is true.
        /// </summary>
        public static bool IsBetween<T>(this T val, T min, T max) where T : IComparable<T>
        {
            return val.CompareTo(min) >= 0 && val.CompareTo(max) <= 0;
        }


        /// <summary> Convert radians to degrees </summary>
        /// <param name="radians"> Radians value to convert </param>
        /// <returns> Degrees </returns>
        public static float RadsToDegrees(this float radians)
        {
            return (float)((radians * 180d) / Math.PI);
        }

        /// <summary> Convert radians to degrees </summary>
        /// <param name="radians"> Radians value to convert </param>
        /// <returns> Degrees </returns>
        public static double RadsToDegrees(this double radians)
        {
            return ((radians * 180) / Math.PI);
        }

        /// <summary> Convert degrees to radians </summary>
        /// <param name="degrees"> Degrees value to convert </param>
        /// <returns> Radians </returns>
        public static float DegreesToRads(this float degrees)
        {
            return (float)((degrees * Math.PI) / 180);
        }

        /// <summary> Convert degrees to radians </summary>
        /// <param name="degrees"> Degrees value to convert </param>
        /// <returns> Radians </returns>
        public static double DegreesToRads(this double degrees)
        {
            return ((degrees * Math.PI) / 180);
        }

        /// <summary> Normalize a value </summary>
        /// <param name="value"> Value to normalize </param>
        /// <param name="start"> Start value of the value normalization range </param>
        /// <param name="end"> End value of the value normalization range </param>
        /// <returns> The value normalized between start and end </returns>
        public static double Normalize(this double value, double start, double end)
        {
            double width = end - start;
            double offsetValue = value - start;

            // Wraps the value into [start, end). With start 0 and end 360, 370 gives 10, -30 gives
            // 330 and 360 gives 0.
            return (offsetValue - (Math.Floor(offsetValue / width) * width)) + start;
        }

        #region Bitwise Functions
        /// <summary>
        /// C# keeps only the low five bits of the shift count, so index 32 acts on bit 0 and index
        /// 31 touches the sign bit.
        /// </summary>
        public static int BitwiseSet(this int value, int index)
        {
            return (value | (1 << index));
        }

        public static int BitwiseUnset(this int value, int index)
        {
            return (value & ~(1 << index));
        }

        public static int BitwiseToggle(this int value, int index)
        {
            return (value ^ (1 << index));
        }

        public static bool BitwiseIsSet(this int value, int index)
        {
            return (value & (1 << index)) != 0;
        }
        #endregion

        #region Hex Specific Functions

        private static string m_hexAlphabet = "0123456789ABCDEF";
        /// <summary>
        /// Indexed by the upper-cased character minus '0'. Digits map to themselves and 'A' (17
        /// past '0') maps to 10, up to 'F' at 15; the slots for ':' through '@' hold 0.
        /// </summary>
        private static int[] m_hexValues = new int[]
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 0, 0, 0, 0, 0, 0, 10, 11, 12, 13, 14, 15 };

        /// <summary> Convert an array of bytes to hex string </summary>
        /// <param name="bytes"> Array of bytes </param>
        /// <param name="delimiter"> Delimiter to put in between the bytes </param>
        /// <returns> String representing the array of bytes in hex </returns>
        public static string ToHexString(this byte[] bytes, char delimiter = '\0')
        {
            // Create the output string builder
            StringBuilder sb = new StringBuilder(bytes.Length * 2);

            // For each byte in the array of bytes
            foreach (var b in bytes)
            {
                // Append the left and right of the hex string
                sb.Append(m_hexAlphabet[b >> 4]);
                // Example: {0x0A, 0xFF} with a ' ' delimiter gives "0A FF", because the trailing
                // delimiter is trimmed on return.
                sb.Append(m_hexAlphabet[b & 0xF]);

                // If a delimiter is used
                if (delimiter != '\0')
                {
                    // Add the delimiter. If there are no more bytes in the byte array, delimiter will be
                    // deleted in the return statement
                    sb.Append(delimiter);
                }
            }
            // Return the collected string
            return sb.ToString().TrimEnd(delimiter);
        }

        /// <summary> Convert a string into an array of bytes </summary>
        /// <param name="str"> String to convert </param>
        /// <param name="delimiter"> Delimeter used to split up string </param>
        /// <returns> Array of bytes </returns>
        /// <exception cref="ArgumentNullException"> If the string is null, empty or white space </exception>
        /// <exception cref="ArgumentException"> Is string is not divisible evenly by two </exception>
        public static byte[] ToHexBytes(this string str, char delimiter = ' ')
        {
            // Check for null or empty strings
            if (string.IsNullOrWhiteSpace(str))
                throw new ArgumentNullException("str", "String cannot be null or empty");

            // Remove the delimiter from the string
            string hexString = string.Join(string.Empty, str.Split(new char[] { delimiter }, StringSplitOptions.RemoveEmptyEntries));

            // Check if string is not divisible by two after delimiter has been removed
            if (hexString.Length % 2 != 0)
                throw new ArgumentException("String must be divisible by two to be converted to hex value");

            // Create the output array of bytes
            byte[] bytes = new byte[hexString.Length / 2];

            // Only the given delimiter is removed, so "0A FF" yields {0x0A, 0xFF}. Other
            // whitespace stays in the string and counts toward the even-length check.
            for (int i = 0, j = 0; i < hexString.Length; i += 2, j++)
            {
                bytes[j] = (byte)((m_hexValues[Char.ToUpper(hexString[i]) - '0'] << 4) |
                                    m_hexValues[Char.ToUpper(hexString[i + 1]) - '0']);
            }

            return bytes;
        }

        #endregion

        #region Control Methods

        static readonly int WM_SETREDRAW = 11;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr handle, int msg, bool wParam, int lParam);

        /// <summary> Temporarily locks the editing of a control </summary>
        /// <param name="control"> Control to lock </param>
        public static void BeginDrawLock(this Control control)
        {
            // Reading Handle creates the native window if it does not exist yet. Every
            // BeginDrawLock needs a matching EndDrawLock, or the control stops painting.
            SendMessage(control.Handle, WM_SETREDRAW, false, 0);
        }

        /// <summary> Unlocks the lock set by BeginDrawLock </summary>
        /// <param name="control"> Control to unlock </param>
        public static void EndDrawLock(this Control control)
        {
            SendMessage(control.Handle, WM_SETREDRAW, true, 0);
            // Turning redraw back on does not repaint by itself, so the control is refreshed to
            // show changes made while it was locked.
            control.Refresh();
        }

        /// <summary> Sets the watermark for an editor box (Placeholder text) </summary>
        /// <param name="textBox"> Textbox to set the watermark on </param>
        /// <param name="watermarkText"> Watermark text to display </param>
        public static void SetWatermark(this TextBox textBox, string watermarkText)
        {
            // wParam 0 hides the hint once the box has focus.
            SendMessage(textBox.Handle, EM_SETCUEBANNER, 0, watermarkText);
        }

        /// <summary> Binds a combobox to an Enum Type to prevent changing </summary>
        /// <param name="comboBox"> ComboBox to bind </param>
        /// <param name="defaultSelection"> Enum value selected initially </param>
        public static void BindEnumToCombobox<T>(
            this ComboBox comboBox, T defaultSelection)
        {
            List<KeyValuePair<T, string>> values = new List<KeyValuePair<T, string>>();
            // Each entry shows the member's Description attribute text if it has one, and
            // otherwise its name.
            foreach (T type in Enum.GetValues(typeof(T)))
            {
                var fi = type.GetType().GetField(type.ToString());
                var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    values.Add(new KeyValuePair<T, string>(type, attributes[0].Description));
                }
                else
                {
                    values.Add(new KeyValuePair<T, string>(type, type.ToString()));
                }
            }

            // SelectedValue is set last because it is matched through ValueMember, which must
            // already name Key, the enum value.
            comboBox.DataSource = values;
            comboBox.DisplayMember = "Value";
            comboBox.ValueMember = "Key";
            comboBox.SelectedValue = defaultSelection;
        }

        #endregion
    }
}
