using System.ComponentModel;

namespace LantaRa.Models;

public static partial class EnumExtensions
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
}
