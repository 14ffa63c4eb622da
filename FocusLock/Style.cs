/*
 * Holds a name, a description and a StyleType value; the constructor sets all three, and they stay
 * publicly settable afterwards.
 */
using System;

namespace FocusLock
{
    public class Style
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public StyleType Type { get; set; }

        public Style(string name, string description, StyleType type)
        {
            Name = name;
            Description = description;
            Type = type;
        }
    }
}
