// Stand-in for the AdvancedInspector package's attributes (package not available here): they only hold
// their arguments, since no inspector is drawn.
using System;

namespace AdvancedInspector
{
    public enum InspectorLevel
    {
        Basic,
        Advanced,
        Debug
    }

    public enum HelpType
    {
        Info,
        Error
    }

    public enum RestrictDisplay
    {
        DropDown,
        Toolbox
    }

    [AttributeUsage(AttributeTargets.All)]
    public class InspectAttribute : Attribute
    {
        public string Condition { get; }
        public object[] ConditionArguments { get; }
        public int Priority { get; set; }
        public InspectorLevel Level { get; set; }

        public InspectAttribute() { }
        public InspectAttribute(string condition) { Condition = condition; }
        public InspectAttribute(string condition, params object[] conditionArguments)
        {
            Condition = condition;
            ConditionArguments = conditionArguments;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public class AdvancedInspectorAttribute : Attribute
    {
        public bool InspectDefaultItems { get; set; }
        public bool Expandable { get; set; } = true;

        public AdvancedInspectorAttribute() { }
        public AdvancedInspectorAttribute(bool inspectDefaultItems) { InspectDefaultItems = inspectDefaultItems; }
        public AdvancedInspectorAttribute(bool inspectDefaultItems, bool expandable)
        {
            InspectDefaultItems = inspectDefaultItems;
            Expandable = expandable;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class CollectionAttribute : Attribute
    {
        public Type EnumType { get; }
        public CollectionAttribute(Type enumType) { EnumType = enumType; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class GroupAttribute : Attribute
    {
        public string Name { get; }
        public int Priority { get; set; }
        public bool Expandable { get; set; } = true;
        public GroupAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class HelpAttribute : Attribute
    {
        public HelpType Type { get; }
        public string Message { get; }
        public HelpAttribute(HelpType type, string message)
        {
            Type = type;
            Message = message;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class ExpandableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public class RestrictAttribute : Attribute
    {
        public string MethodName { get; }
        public RestrictDisplay Display { get; set; }
        public RestrictAttribute(string methodName) { MethodName = methodName; }
    }

    // Either a method name giving the colour, or a fixed colour.
    [AttributeUsage(AttributeTargets.All)]
    public class BackgroundAttribute : Attribute
    {
        public string MethodName { get; }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public BackgroundAttribute(string methodName) { MethodName = methodName; }
        public BackgroundAttribute(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class RangeValueAttribute : Attribute
    {
        public float Min { get; }
        public float Max { get; }
        public RangeValueAttribute(float min, float max)
        {
            Min = min;
            Max = max;
        }
    }
}
