/*
 * Charges continuously by frame time while in a charging phase, then lets the base LateUpdate
 * report full on the same frame. A parent SynchronizedGame decides the phase; when ChargeTurn is
 * restricted, whether the faction is ready to play a card decides instead. A zero modifier pauses
 * charging within the phase.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

[AddComponentMenu("Card/TimeCharge")]
public class TimeCharge : Charge
{
    public enum EChargeTurn
    {
        Both,
        Mine,
        Theirs,
    }

    [JsonProperty("chargeTurn")]
    public EChargeTurn ChargeTurn;

    /// <summary>
    /// Looked up lazily in LateUpdate, and looked up again each frame while both are still missing.
    /// </summary>
    private SynchronizedGame SynchronizedGameParent;
    private Combatant CombatantParent;

    private Targeting Targeting;

    public TimeCharge()
    {
    }

    private void Start()
    {
        Targeting = GetComponent<Targeting>();
    }

    protected override void LateUpdate()
    {
        bool isInChargingPhase = true;

        if(SynchronizedGameParent == null && CombatantParent == null)
        {
            SynchronizedGameParent = GetComponentInParent<SynchronizedGame>();
            CombatantParent = GetComponentInParent<Combatant>();
        }

        if (SynchronizedGameParent)
        {
            isInChargingPhase = SynchronizedGameParent.IsInCardChargingPhase();
        }

        // Mine charges only while the parent combatant's faction is ready to play a card, and
        // Theirs only while it is not. This overrides the SynchronizedGame answer.
        if (Game.Instance.GameManager && ChargeTurn != EChargeTurn.Both && CombatantParent)
        {
            if (Game.Instance.GameManager.IsFactionReadyToPlayCard(CombatantParent.Faction) && ChargeTurn == EChargeTurn.Mine ||
                !Game.Instance.GameManager.IsFactionReadyToPlayCard(CombatantParent.Faction) && ChargeTurn == EChargeTurn.Theirs)
            {
                isInChargingPhase = true;
            } else {
                isInChargingPhase = false;
            }
        }

        if (isInChargingPhase)
        {
            float modifier = 1.0f;

            // With a Targeting component, a player-controlled combatant pauses while its faction
            // is not ready to play; without one, the Game's CanCombatantCharge decides.
            if(CombatantParent != null && Targeting != null)
            {
                if(!Game.Instance.GameManager.IsFactionReadyToPlayCard(CombatantParent.Faction) &&
                    Singleton<DungeonFlow>.Instance.PlayerTeam.IsPlayerControlled(CombatantParent))
                {
                    modifier = 0.0f;
                }

            } else if (CombatantParent != null && !Game.Instance.CanCombatantCharge(CombatantParent))
            {
                modifier = 0.0f;
            }

            // For example, a 0.02 s frame at modifier 1 adds 0.02 before turn-speed scaling, so
            // EndValue 5 fills in about 5 seconds. A 0 modifier still notifies listeners.
            AddCharge(Time.deltaTime * modifier);
        }

        // Runs after adding, so a charge filled this frame sends OnFullyCharged now.
        base.LateUpdate();
    }

    public override string GetDurationTag()
    {
        return "SECONDS_DURATION";
    }
}
