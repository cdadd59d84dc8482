/*
 * Turns damage from player-team members into gold. HealthComponent.ModifyHealth passes the health
 * lost this hit; the loss is multiplied by DamageToGoldMultiplier, truncated and added to the
 * session player's gold. A gold floater and an impact effect are then shown on this combatant.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;

[AdvancedInspector(InspectDefaultItems = true)]
public class GoldenMonster : ConfigResource
{
    [JsonProperty("damageToGoldMultiplier")]
    public float DamageToGoldMultiplier = 0.0f;

    public void OnDamaged(int damage, Combatant damage_dealer)
    {
        if (damage_dealer && Singleton<DungeonFlow>.Instance.PlayerTeam.IsMember(damage_dealer))
        {
            // For example, 7 damage times 1.5 gives 10.5, truncated to 10. A heal passes negative
            // damage, so no gold is added, though the floater still appears.
            int gold_amount = (int)(damage * DamageToGoldMultiplier);
            if (gold_amount > 0)
            {
                Singleton<Session>.Instance.Player.Gold += gold_amount;
            }
            if (Game.Instance.GoldenMonsterImpact)
            {
                Combatant our_combatant = GetComponent<Combatant>();
                if (our_combatant && our_combatant.Performer)
                {
                    CombatantLog.CreateFloater(Game.FloatyTextType.Gold, our_combatant, gold_amount.ToString());

                    var position = our_combatant.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
                    if (position)
                    {
                        var inst = UnityEngine.Object.Instantiate(Game.Instance.GoldenMonsterImpact);
                        inst.transform.position = position.position;
                    }
                }
            }
        }
    }
}
