/*
 * Extension that turns an enum value into display text. The text of its Description attribute is
 * used as a key into the Message resources. If no resource is found, the raw attribute text is
 * used, then the member name. An undefined value, or a member without the attribute, yields an
 * empty string.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using Obrotro.NetHealth.Messages;

namespace Obrotro.Health.Utilities
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            string description = string.Empty;
            Type type = value.GetType();
            // Enum.GetName returns null for a value that matches no single member, such as a
            // combination of flags.
            string name = Enum.GetName(type, value);
            if (!String.IsNullOrEmpty(name))
            {
                FieldInfo field = type.GetField(name);
                if (field != null)
                {
                    var attrib = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
                    if (attrib != null)
                    {
                        // An empty or missing resource entry falls through to the unlocalized
                        // attribute text.
                        description = Message.ResourceManager.GetString(attrib.Description);
                        if (string.IsNullOrEmpty(description))
                        {
                            description = attrib.Description;
                            //Not localized, if description string is empty, then return name
                            if (string.IsNullOrEmpty(description))
                            {
                                description = name;
                            }
                        }
                    }
                }
            }
            return description;
        }
    }
}
