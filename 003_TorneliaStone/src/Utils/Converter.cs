/*
 * Packs and unpacks fixed-width bit fields in a uint, and converts loosely typed values, such as
 * those in parsed JSON dictionaries, into requested types. GetBits and ValueFromBits are inverses
 * for the same width, with field 0 in the lowest bits. Every typed conversion goes through
 * ConvertToObject(object, Type), which returns null on any failure. The generic wrappers turn that
 * null into default(T) or a false result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tornelia.Stone.Extensions;

namespace Tornelia.Stone.Utils
{
    public static class Converter
    {
        /// <summary>
        /// Shifts the wanted field down by bitsRange * index and keeps its low bitsRange bits. For
        /// example, value 0xABCD with bitsRange 4 and index 1 shifts to 0xABC and masks to 0xC.
        /// </summary>
        public static uint GetBits(uint value, short bitsRange, short index)
        {
            var result = value;
            result >>= (bitsRange * index);
            uint mask = 1;
            // Builds a mask of bitsRange ones as 1 + 2 + 4 + …; for example, bitsRange 3 gives
            // 0b111.
            for (int i = 1; i < bitsRange; i++)
            {
                mask += (uint)(1 << i);
            }

            result = result & mask;
            return result;
        }

        /// <summary>
        /// Walks the values from last to first and shifts left before each add, so values[0] lands
        /// in the lowest bits. For example, {3, 1} with bitsRange 4 gives (1 &lt;&lt; 4) + 3 =
        /// 0x13. Entries are added, not masked, so one wider than bitsRange spills into the next
        /// field.
        /// </summary>
        public static uint ValueFromBits(uint[] values, short bitsRange)
        {
            if (values == null)
            {
                return 0;
            }

            uint result = 0;
            for (int index = 0; index < values.Length; index++)
            {
                if (index > 0)
                {
                    result <<= bitsRange;
                }
                result += values[values.Length - 1 - index];
            }

            return result;
        }

        public static T ConvertToObject<T>(object data)
        {
            var value = ConvertToObject(data, typeof(T));
            // A failed or mismatched conversion yields default(T), so a real zero and a failure
            // look the same to callers of this overload.
            if (value == null || !(value is T))
            {
                return default(T);
            }
            return (T)value;
        }

        public static object ConvertToObject(object data, Type type)
        {
            try
            {
                if (type.IsEnum)
                {
                    // Enums are parsed from the value's string form, by name or number, ignoring
                    // case; null data throws here and is caught as a failure.
                    return Enum.Parse(type, data.ToString(), true);
                }

                // Invariant culture keeps parsing of text such as "1.5" the same on every device
                // locale.
                return Convert.ChangeType(data, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // Any failure, such as unparsable text or null data for a value type, becomes
                // null.
                return null;
            }
        }

        public static bool TryConvert<T>(object data, ref T result)
        {
            if (data == null)
            {
                return false;
            }

            var convertedObject = ConvertToObject(data, typeof(T));
            // A null conversion counts as failure and leaves result with its incoming value.
            if (convertedObject == null)
            {
                return false;
            }

            result = (T)convertedObject;
            return true;
        }

        public static T ConvertDictValueTo<T>(string tag, Dictionary<string, object> data)
        {
            bool success;
            return ConvertDictValueTo<T>(tag, data, out success);
        }

        public static T ConvertDictValueTo<T>(string tag, Dictionary<string, object> data, out bool success)
        {
            if (data == null || string.IsNullOrEmpty(tag))
            {
                success = false;
                return default(T);
            }

            object var;
            if (!data.TryGetValue(tag, out var))
            {
                success = false;
                return default(T);
            }

            // success only reports that the key exists; a value that fails to convert still
            // returns default(T) with success true.
            success = true;
            return ConvertToObject<T>(var);
        }



        public static bool IsProperDictValue(string tag, Dictionary<string, object> data)
        {
            // True only when the key exists and maps to a non-null value.
            return data != null && !string.IsNullOrEmpty(tag) && data.ContainsKey(tag) && data[tag] != null;
        }

        public static bool TryConvertDictValueTo<T>(string tag, Dictionary<string, object> data, ref T result)
        {
            if (data == null || string.IsNullOrEmpty(tag))
            {
                return false;
            }

            object var;

            if (!data.TryGetValue(tag, out var))
            {
                return false;
            }
            // As with ConvertDictValueTo, a present key returns true even when conversion fails
            // and result becomes default(T).
            result = ConvertToObject<T>(var);
            return true;
        }

        /// <summary>
        /// Round-trips the object through binary serialization in memory, so T and everything it
        /// references must be serializable. The stream is rewound before it is read back.
        /// </summary>
        public static T DeepClone<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(ms, obj);
                ms.Position = 0;

                return (T)formatter.Deserialize(ms);
            }
        }

        /// <summary>
        /// Entries that fail conversion become default(T) rather than being dropped, so positions
        /// stay aligned with the input.
        /// </summary>
        public static List<T> ConvertToList<T>(List<object> listOfNotConvertedObjects)
        {
            List<T> outputList = new List<T>();
            foreach (var entry in listOfNotConvertedObjects.Each())
            {
                outputList.Add(ConvertToObject<T>(entry));
            }

            return outputList;
        }
    }
}
