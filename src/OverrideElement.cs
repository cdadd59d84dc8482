/*
 * Value type pairing an original GUID string with an override GUID string plus a UID; both getters
 * return the stored strings unchanged.
 */
using UnityEngine;
using AdvancedInspector;

public struct OverrideElement
{
    public string OriginalGUID;
    public string OverrideGUID;

    public string UID;

    public OverrideElement(string original, string overriden, string uid)
    {
        OriginalGUID = original;
        OverrideGUID = overriden;
        UID = uid;
    }

    public string GetOriginalString()
    {
        return OriginalGUID;
    }

    public string GetOverrideString()
    {
        return OverrideGUID;
    }
}
