/*
 * Reports a talent locked unless the archetype's ability list holds the configured ability,
 * matched by Id, at a level of zero or above.
 */
using UnityEngine;
using Newtonsoft.Json;
using System.Collections.Generic;



[AddComponentMenu("Card/TalentLocked")]
public class TalentLocked : MonoBehaviour
{
    public ArchetypeAbility ability;

    public bool IsLocked(Archetype a)
    {
        List<ArchetypeAbility> abils = a.Abilities;

        for (int i = 0; i < abils.Count; i++)
        {
            if (abils[i] && ability && abils[i].Id == ability.Id)
            {
                return abils[i].Level < 0;
            }
        }

        return true;
    }
}
