/*
 * Keeps a list of string values in a ScriptableObject; Restrict merges caller values into it and
 * returns a copy of the result.
 */
using System; 
using System.Collections.Generic; 
using System.Linq;
using UnityEngine; 

[Serializable]
public class UserDefinedEnum : ScriptableObject
{
    public List<string> Enum;

    static Dictionary<string, UserDefinedEnum> _Enums = new Dictionary<string, UserDefinedEnum>();

    public static UserDefinedEnum GetEnum(string s)
    {
        UserDefinedEnum e = null;

        return e;

    }

    static public List<string> Restrict(string s, string current, bool sort)
    {
        // Returns an empty list rather than null when no enum is found.
        List<string> values = Restrict(s, new List<string>() { current }, sort);
        if (values != null)
        {
            return values;
        }

        return new List<string>();
    }

    static public List<string> Restrict(string s, List<string> current, bool sort)
    {
       
        UserDefinedEnum e = GetEnum(s);
        if (e == null)
        {
            return null;
        }

        bool dirty = false;
        foreach (string ss in current)
        {
            // Non-null values missing from the list are appended to the asset's own list, so they
            // remain there for later calls.
            if (!e.Enum.Contains(ss) && ss!= null)
            {
                e.Enum.Add(ss);
                dirty = true;
            }
        }

        if (sort)
        {
            e.Enum.Sort();
        }

        // Returns a copy, so callers cannot change the stored list through the result.
        return new List<string>(e.Enum);

    }
}
