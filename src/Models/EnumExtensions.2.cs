using System.ComponentModel;

namespace LantaRa.Models;

public static class EnumExtensions
{
    /// <summary>
    /// Returns the first DescriptionAttribute text, or the member name when there is none or when
    /// the value is not a named member.
    /// </summary>
    public static string GetDescription(this Enum value)
    {
        var fi = value.GetType().GetField(value.ToString());
        if (fi == null) return value.ToString();

        var attributes = (System.ComponentModel.DescriptionAttribute[])fi.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
        return attributes.Length > 0 ? attributes[0].Description : value.ToString();
    }

    /// <summary>
    /// Matches description text case-insensitively; a member without a description is matched by
    /// its name instead. Unknown or empty input returns defaultValue.
    /// </summary>
    public static T FromDescription<T>(string description, T defaultValue) where T : struct, Enum
    {
        // GetFields also yields value__ on an instance; the static-only GetValue(null) is reached
        // only after a name or description match.
        foreach (var fi in typeof(T).GetFields())
        {
            var attr = Attribute.GetCustomAttribute(fi, typeof(System.ComponentModel.DescriptionAttribute)) as System.ComponentModel.DescriptionAttribute;
            if (attr != null && attr.Description.Equals(description, StringComparison.OrdinalIgnoreCase))
                return (T)fi.GetValue(null)!;

            if (attr == null && fi.Name.Equals(description, StringComparison.OrdinalIgnoreCase))
                return (T)fi.GetValue(null)!;
        }
        return defaultValue;
    }
}
