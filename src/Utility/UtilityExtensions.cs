/*
 * Extension helpers that read an enum member's Description attribute and substitute a default for
 * blank strings.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace DalroMex.Feather.Utility
{
    static class UtilityExtensions
    {
        public static string GetDescription(this Enum value)
        {
            Type type = value.GetType();
            // Returns null when the value matches no single named member, as with an unnamed
            // integer cast, or when the member has no DescriptionAttribute.
            string name = Enum.GetName(type, value);
            if (name is null) {
                return null;
            }
            FieldInfo field = type.GetField(name);
            if (field is null) {
                return null;
            }
            if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute attribute) {
                return attribute.Description;
            }
            return null;
        }

        public static string DefaultIfNullOrWhitespace(this string value, string defaultValue = "(null)")
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }
    }
}
