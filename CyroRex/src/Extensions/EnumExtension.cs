/*
 * Turns an enum value into display text: the text of a [Description] attribute on the matching
 * enum field when it has one, otherwise the value's ToString().
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace CyroRex.Extensions
{
    public static class EnumExtension
    {
        public static string GetDescription(this Enum value)
        {
            var type = value.GetType();
            // GetName gives null for values with no named member, such as undefined numbers, which
            // then fall through to ToString().
            string name = Enum.GetName(type, value);
            if (name != null)
            {
                FieldInfo field = type.GetField(name);
                if (field != null)
                {
                    DescriptionAttribute attr =
                           Attribute.GetCustomAttribute(field,
                             typeof(DescriptionAttribute)) as DescriptionAttribute;
                    if (attr != null)
                    {
                        return attr.Description;
                    }
                }
            }

            return value.ToString();
        }
    }
}
