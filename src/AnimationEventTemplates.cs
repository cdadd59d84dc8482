/*
 * Holds templates that describe allowed animation events: each names one or more functions and
 * either a list of allowed string parameters or an object parameter. Contains tests an
 * AnimationEvent against each template, the query methods look up names, parameters and object use
 * by function name, and OnValidate refills the parameter list for PlayCharacterSound from the
 * character sound enum.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimationEventTemplates : MonoBehaviour
{
    [System.Serializable]
    public class AnimEventInfo
    {
        public List<string> functionNames;
        [AdvancedInspector.Inspect("IsStringEvent")]
        public List<string> stringParameters;
        public bool objectEvent;

        public bool IsStringEvent()
        {
            return !objectEvent;
        }

        public bool IsObjectEvent()
        {
            return objectEvent;
        }

        /// <summary>
        /// True when the event's function is one of the names and either its string parameter is
        /// listed, the list holds the "*" wildcard, or the template is an object event, which
        /// accepts any parameter.
        /// </summary>
        public bool Match(AnimationEvent evt)
        {
            foreach (var f in functionNames)
            {
                if (evt.functionName == f)
                {
                    if (stringParameters.Contains(evt.stringParameter) || stringParameters.Contains("*"))
                    {
                        return true;
                    }
                    if (IsObjectEvent())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public override string ToString()
        {
            // Example: names A and B with two string parameters give "[A, B] (2 Params)"; as an
            // object event they give "[A, B] (Object)".
            string str = "[";
            if (functionNames != null)
            {
                for (int i = 0; i < functionNames.Count; i++)
                {
                    if (i > 0)
                        str += ", ";
                    str += functionNames[i];
                }
            }
            str += "] (";
            if (IsObjectEvent())
                str += "Object";
            else if (stringParameters != null)
                str = str + stringParameters.Count + " Params";
            str += ")";
            return str;
        }
    }

    public List<AnimEventInfo> eventTemplates;

    public bool Contains(AnimationEvent e)
    {
        foreach (var evt in eventTemplates)
        {
            if (evt.Match(e))
                return true;
        }
        return false;
    }

    public List<string> GetFunctionNames()
    {
        List<string> result = new List<string>();
        foreach (var evt in eventTemplates)
        {
            foreach (var s in evt.functionNames)
            {
                // Names are collected from all templates without removing duplicates.
                result.Add(s);
            }
        }
        return result;
    }

    public List<string> GetParamNames(string function)
    {
        List<string> result = new List<string>();
        foreach (var evt in eventTemplates)
        {
            foreach (var f in evt.functionNames)
            {
                if (f == function)
                {
                    // Parameters from every template that lists the function are concatenated.
                    foreach (var p in evt.stringParameters)
                    {
                        result.Add(p);
                    }
                }
            }
        }
        return result;
    }

    public bool IsObjectFunction(string function)
    {
        foreach (var evt in eventTemplates)
        {
            foreach (var f in evt.functionNames)
            {
                if (f == function && evt.IsObjectEvent())
                {
                    return true;
                }
            }
        }
        return false;
    }

    void OnValidate()
    {
        foreach (var evt in eventTemplates)
        {
            foreach (var f in evt.functionNames)
            {
                // Unity calls OnValidate in the editor when values change, so any manual
                // parameters for PlayCharacterSound are replaced by the enum value names, skipping
                // empty ones.
                if (f == "PlayCharacterSound")
                {
                    evt.stringParameters.Clear();
                    var values = System.Enum.GetValues(typeof(Performer.ECharacterSounds));
                    foreach (var value in values)
                    {
                        if (value.ToString() != string.Empty)
                        {
                            evt.stringParameters.Add(value.ToString());
                        }
                    }
                }
            }
        }
    }
}
