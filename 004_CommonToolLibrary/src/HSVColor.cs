/*
 * Holds one color as a hue in degrees plus saturation and value, and converts it to and from 8-bit
 * red, green and blue. FromRGBColor fills the three fields straight from the bytes. ToColor reads
 * the fields back into a three-byte red, green, blue array, so the two conversions meet only
 * through the shared fields.
 */
using System;

namespace CommonToolLibrary
{
    /// <summary>
    /// Aggregate structure that defines a Hue Saturation Color Space value.
    /// </summary>
    /// <seealso cref="http://colorizer.org/"/>
    public class HSVColor
    {
        #region Members (Fields)

        /// <summary>
        /// Hue in degrees, from 0 up to but not including 360 once it is set through Hue or
        /// FromRGBColor.
        /// </summary>
        double m_hue;
        /// <summary>
        /// Saturation and value are fractions that are not range-checked on set; ToColor scales
        /// value by 255 and uses saturation as a 0 to 1 share.
        /// </summary>
        double m_saturation;
        double m_value;

        #endregion
        #region Constructors 

        public HSVColor()
        {
        }

        /// <summary>
        /// Derives all three fields from the bytes through FromRGBColor.
        /// </summary>
        public HSVColor(byte red, byte green, byte blue)
        {
            FromRGBColor(red, green, blue);
        }

        public HSVColor(double hue, double saturation, double value)
        {
            Hue = hue;
            Saturation = saturation;
            Value = value;
        }

        #endregion
        #region Members (Properties)

        public double Hue
        {
            get { return m_hue; }
            // Wraps to the range 0-360, rotating negative values: -90 becomes 270.
            set { m_hue = (value % 360 + 360) % 360; }
        }

        public double Saturation
        {
            get { return m_saturation; }
            set { m_saturation = value; }
        }

        public double Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        #endregion
        #region Methods (Public)

        /// <summary>
        /// Scales each channel to 0-1. Value is the largest channel, saturation is the spread
        /// divided by the largest, and hue depends on which channel is largest. For example, 255,
        /// 128, 0 gives value 1, saturation 1 and hue (0.502 - 0) / 1 * 60, about 30.1 degrees.
        /// </summary>
        public void FromRGBColor(byte red, byte green, byte blue)
        {
            float r = red / 255.0f;
            float g = green / 255.0f;
            float b = blue / 255.0f;

            m_hue = 0.0;
            m_saturation = 0.0;
            m_value = 0.0;

            float maxColor = Math.Max(r, Math.Max(g, b));
            float minColor = Math.Min(r, Math.Min(g, b));

            float delta = maxColor - minColor;

            m_value = maxColor;
            if (maxColor != 0.0)
            {
                m_saturation = delta / maxColor;
            }

            // Equal channels are a gray with no hue, so hue stays 0; black also keeps saturation 0
            // because of the check above.
            if (delta == 0.0f)
            {
                return;
            }

            // Each branch measures hue in sixths of the circle, offset 0 for red, 2 for green and
            // 4 for blue. The red branch can go negative, and the check below wraps that by adding
            // 360.
            if (maxColor == r)
            {
                m_hue = (g - b) / delta;
            }
            else if (maxColor == g)
            {
                m_hue = 2.0f + (b - r) / delta;
            }
            else   /* if max == b */
            {
                m_hue = 4.0f + (r - g) / delta;
            }

            m_hue *= 60.0;

            if (m_hue < 0.0)
            {
                m_hue += 360.0;
            }
        }

        public byte[] ToColor()
        {
            // Splits hue into one of six 60-degree sectors and the fraction within it; hue 90
            // gives sector 1 and fraction 0.5.
            int hueIndex = (int)Math.Floor(m_hue / 60.0) % 6;
            double partialHue = (m_hue / 60.0) - (Math.Floor(m_hue / 60.0));
            double typicalByte = (m_value * 255.0);

            // fb is the full channel and fq the lowest, while fr falls and fs rises across a
            // sector. The casts truncate, so hue 90, saturation 1 and value 1 give 255, 0, 127 and
            // 127, and sector 1 returns red 127, green 255, blue 0.
            byte fb = (byte)(typicalByte);
            byte fq = (byte)(typicalByte * (1.0 - m_saturation));
            byte fr = (byte)(typicalByte * (1.0 - (partialHue * m_saturation)));
            byte fs = (byte)(typicalByte * (1.0 - ((1.0 - partialHue) * m_saturation)));

            switch (hueIndex)
            {
                case 0:
                    return new byte[] { fb, fs, fq };
                case 1:
                    return new byte[] { fr, fb, fq };
                case 2:
                    return new byte[] { fq, fb, fs };
                case 3:
                    return new byte[] { fq, fr, fb };
                case 4:
                    return new byte[] { fs, fq, fb };
                default:
                    return new byte[] { fb, fq, fr };
            }
        }

        #endregion
    }
}
