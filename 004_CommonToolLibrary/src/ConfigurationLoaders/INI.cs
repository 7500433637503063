/*
 * Reads an INI stream line by line into a Configuration of Section objects holding Setting
 * objects, and writes that tree back out in the same order. Loading and saving both leave the
 * caller's stream open, so the caller owns and disposes it. Settings keep text only; GetValue
 * converts it on each call. Comments and blank lines are dropped on load, so a load-then-save
 * round trip does not keep them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CommonToolLibrary.ConfigurationLoaders.INI
{
    /// <summary>
    /// An INI file: named sections of "name=value" settings, in file order. Lines starting with
    /// ';' or '#' are comments.
    /// </summary>
    public class Configuration : IEnumerable<Section>
    {
        private readonly List<Section> m_sections = new List<Section>();

        /// <summary>
        /// Returns the live list, so changes made through it are seen by SaveToStream and by
        /// enumeration.
        /// </summary>
        public List<Section> Sections
        {
            get { return m_sections; }
        }

        public void Add(Section section)
        {
            m_sections.Add(section);
        }

        public static Configuration LoadFromStream(Stream stream)
        {
            Configuration configuration = new Configuration();
            Section current = null;
            // The reader detects a byte order mark and otherwise uses UTF-8; the last argument
            // keeps the stream open after the reader is disposed.
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Comment markers count only at the start of a trimmed line, so "a=1 ;note"
                    // keeps "1 ;note" as its value.
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    {
                        continue;
                    }
                    // The name inside the brackets is trimmed, so "[ Main ]" gives "Main"; a
                    // repeated header adds a second Section with the same name rather than
                    // merging.
                    if (line[0] == '[' && line.EndsWith("]"))
                    {
                        current = new Section(line.Substring(1, line.Length - 2).Trim());
                        configuration.Add(current);
                        continue;
                    }
                    // Splitting at the first '=' lets values contain '=': "key=a=b" gives name
                    // "key" and value "a=b". A setting line before any header also throws.
                    int separator = line.IndexOf('=');
                    if (separator < 0 || current == null)
                    {
                        throw new InvalidDataException(string.Format("Invalid INI line: '{0}'", line));
                    }
                    current.Add(new Setting(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim()));
                }
            }
            return configuration;
        }

        public void SaveToStream(Stream stream)
        {
            // UTF-8 without a byte order mark; disposing the writer flushes it but leaves the
            // stream open.
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
            {
                foreach (Section section in m_sections)
                {
                    writer.WriteLine("[{0}]", section.Name);
                    foreach (Setting setting in section)
                    {
                        // Values are written unescaped, so a value containing a line break would
                        // not read back as one setting.
                        writer.WriteLine("{0}={1}", setting.Name, setting.RawValue);
                    }
                    writer.WriteLine();
                }
            }
        }

        public IEnumerator<Section> GetEnumerator()
        {
            return m_sections.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A named group of settings.
    /// </summary>
    public class Section : IEnumerable<Setting>
    {
        private readonly List<Setting> m_settings = new List<Setting>();

        public Section(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void Add(Setting setting)
        {
            m_settings.Add(setting);
        }

        public IEnumerator<Setting> GetEnumerator()
        {
            return m_settings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One "name=value" line. Values are kept as text; GetValue converts them, reading "0x"
    /// numbers as hexadecimal and 0/1 as booleans.
    /// </summary>
    public class Setting
    {
        public Setting(string name, object value)
        {
            Name = name;
            // Values are stored as invariant-culture text, so 1.5 is kept as "1.5" whatever the
            // current culture; null becomes an empty string.
            RawValue = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public string Name { get; }

        public string RawValue { get; }

        public T GetValue<T>()
        {
            // Nullable targets convert as their underlying type, so GetValue<int?>() parses like
            // GetValue<int>(), and an empty value is not turned into null.
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            string text = RawValue.Trim();

            if (type == typeof(string))
            {
                return (T)(object)RawValue;
            }
            if (type == typeof(bool))
            {
                // Numbers are tried first: "0" gives false and "2" gives true; other text such as
                // "True" goes to bool.Parse, which throws on anything else.
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                {
                    return (T)(object)(number != 0);
                }
                return (T)(object)bool.Parse(text);
            }
            if (type.IsEnum)
            {
                // Names match regardless of case, and numeric text such as "2" is also accepted.
                return (T)Enum.Parse(type, text, true);
            }
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                // Hex is parsed as unsigned 64-bit and then narrowed: "0x1F" gives 31, while
                // "0x100" into a byte throws OverflowException.
                ulong hex = ulong.Parse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                return (T)Convert.ChangeType(hex, type, CultureInfo.InvariantCulture);
            }
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
