/*
 * Converts enum values to and from the text of their DescriptionAttribute using reflection, so
 * settings can store readable labels and still map back to enum values.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace LantaRa.Models
{
    public static partial class EnumExtensions
    {
        public static string ToDescription(this Enum value)
        {
            // A value with no named field, such as an undefined number, yields null here and falls
            // back to ToString.
            var field = value.GetType().GetField(value.ToString());
            if (field == null) return value.ToString();

            var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }

        /// <summary>
        /// Descriptions are compared exactly, in field order, and the first match wins. After that
        /// the text is tried as an enum name or number through Enum.TryParse, and defaultValue is
        /// returned only if both fail.
        /// </summary>
        public static T FromDescription<T>(string description, T defaultValue) where T : Enum
        {
            var fields = typeof(T).GetFields();
            foreach (var field in fields)
            {
                var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes.Length > 0 && attributes[0].Description == description)
                {
                    return (T)field.GetValue(null)!;
                }
            }
            if (Enum.TryParse(typeof(T), description, out var parsed))
            {
                return (T)parsed;
            }
            return defaultValue;
        }
    }
}
