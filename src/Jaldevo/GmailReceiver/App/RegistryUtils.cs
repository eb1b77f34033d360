/*
 * Extension methods that read and write typed values on a RegistryKey by turning each stored value
 * into text and parsing it. A missing or unparsable value falls back to null or to a caller
 * default. The setters write a typed value, or delete the value name when given null. Dates are
 * stored as tick counts, and strings can be stored encrypted and Base64-encoded through
 * CryptoHelper. CopyFrom copies values between keys and ExistsSubKey tests for a subkey.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Text;

namespace Jaldevo.GmailReceiver.App
{
    public static class RegistryUtils
    {
        #region - Default -
        public static string GetStringValue(this RegistryKey key, string name)
        {
            var value = key.GetValue(name);

            return value == null ? null : value.ToString();
        }

        public static string GetStringValue(this RegistryKey key, string name, string defaultValue)
        {
            var value = key.GetValue(name);
            var result = value == null ? null : value.ToString();

            // Only a missing value falls back to the default; an existing empty string is returned
            // as is.
            if (result == null)
            {
                result = defaultValue;
            }

            return result;
        }

        public static void SetStringValue(this RegistryKey key, string name, string value)
        {
            if (value != null)
            {
                key.SetValue(name, value);
            }
            else
            {
                // The false argument keeps DeleteValue from throwing when the value does not
                // exist, so clearing an absent setting does nothing.
                key.DeleteValue(name, false);
            }
        }

        public static int? GetIntegerValue(this RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            string s = value == null ? null : value.ToString();

            int number;
            // A DWORD comes back as an int and round-trips. A QWORD beyond the int range, or text
            // like "12abc", fails to parse and yields null.
            return int.TryParse(s, out number) ? number : (int?)null;
        }

        public static int GetIntegerValue(this RegistryKey key, string name, int defaultValue)
        {
            return key.GetIntegerValue(name) ?? defaultValue;
        }

        public static void SetIntegerValue(this RegistryKey key, string name, int? value)
        {
            if (value != null)
            {
                key.SetValue(name, value.Value);
            }
            else
            {
                key.DeleteValue(name, false);
            }
        }

        public static double? GetDoubleValue(this RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            string s = value == null ? null : value.ToString();

            double number;
            return double.TryParse(s, out number) ? number : (double?)null;
        }

        public static double GetDoubleValue(this RegistryKey key, string name, double defaultValue)
        {
            return key.GetDoubleValue(name) ?? defaultValue;
        }

        /// <summary>
        /// The range is inclusive, and an out-of-range value yields the default, which is not
        /// itself checked. With min 0, max 1 and default 0.5, a stored 1.5 returns 0.5 and a stored
        /// 1 returns 1.
        /// </summary>
        public static double GetDoubleValue(this RegistryKey key, string name, double defaultValue, double min, double max)
        {
            var result = key.GetDoubleValue(name, defaultValue);

            if (result > max)
            {
                return defaultValue;
            }

            if (result < min)
            {
                return defaultValue;
            }

            return result;
        }

        public static void SetDoubleValue(this RegistryKey key, string name, double? value)
        {
            if (value != null)
            {
                // A double is neither an int nor a string, so SetValue stores its ToString text as
                // a string value, which GetDoubleValue parses back.
                key.SetValue(name, value.Value);
            }
            else
            {
                key.DeleteValue(name, false);
            }
        }

        public static DateTime? GetDateTimeValue(this RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            string s = value == null ? null : value.ToString();

            long tick;
            // Reads the QWORD tick count written by SetDateTimeValue; the DateTime is built with
            // an unspecified Kind.
            return long.TryParse(s, out tick) ? new DateTime(tick) : (DateTime?)null;
        }

        public static DateTime GetDateTimeValue(this RegistryKey key, string name, DateTime defaultValue)
        {
            return key.GetDateTimeValue(name) ?? defaultValue;
        }

        public static void SetDateTimeValue(this RegistryKey key, string name, DateTime? value)
        {
            if (value != null)
            {
                key.SetValue(name, value.Value.Ticks, RegistryValueKind.QWord);
            }
            else
            {
                key.DeleteValue(name, false);
            }
        }

        public static bool? GetBooleanValue(this RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            string s = value == null ? null : value.ToString();

            Boolean boolean;
            return Boolean.TryParse(s, out boolean) ? boolean : (Boolean?)null;
        }

        public static bool GetBooleanValue(this RegistryKey key, string name, bool defaultValue)
        {
            return key.GetBooleanValue(name) ?? defaultValue;
        }

        public static void SetBooleanValue(this RegistryKey key, string name, bool? value)
        {
            if (value != null)
            {
                // As with doubles, the bool is stored as the text "True" or "False", which
                // Boolean.TryParse reads back.
                key.SetValue(name, value.Value);
            }
            else
            {
                key.DeleteValue(name, false);
            }
        }

        public static string GetDecryptedValue(this RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            string s = value == null ? null : value.ToString();

            // Null and empty values are returned unchanged without decryption. Any other text must
            // be valid Base64, or Convert.FromBase64String throws FormatException.
            if (!string.IsNullOrEmpty(s))
            {
                var encrypted = Convert.FromBase64String(s);
                var decrypted = CryptoHelper.Decrypt(encrypted, false);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
            else
            {
                return s;
            }
        }

        public static void SetEncryptedValue(this RegistryKey key, string name, string value)
        {
            // A null value is encrypted as empty text rather than deleting the value name as the
            // other setters do.
            var v = System.Text.Encoding.UTF8.GetBytes(value == null ? string.Empty : value);
            var encrypted = CryptoHelper.Encrypt(v, false);
            var base64 = Convert.ToBase64String(encrypted);

            key.SetValue(name, base64);
        }

        public static bool ExistsSubKey(this RegistryKey key, string subKeyName)
        {
            // Opens the subkey read-only just to test that it exists, and disposes it right away.
            using var sub = key.OpenSubKey(subKeyName);
            return sub != null;
        }

        /// <summary>
        /// Copies values only, not subkeys. Names in exceptValues are matched with List.Contains,
        /// which is case-sensitive, and a null list copies every value.
        /// </summary>
        public static void CopyFrom(this RegistryKey target, RegistryKey source, List<string> exceptValues = null)
        {
            foreach (String n in source.GetValueNames())
            {
                if (exceptValues == null || !exceptValues.Contains(n))
                {
                    target.SetValue(n, source.GetValue(n));
                }
            }
        }
        #endregion Default
    }
}
