/*
 * Tracks a combatant's hit points and draws its health bar. SensitiveValue stores a value as bytes
 * XORed with per-instance random bytes and a session protection byte, alongside a plain copy;
 * reading it rebuilds the value and sends "Failure" to the session state machine if the two
 * differ. ModifyHealth applies buffs and shields, clamps the result through RawModifyHealth, then
 * notifies quests, GoldenMonster and limit-break DamageCharge components while summing per-frame
 * totals. Update eases a delayed value toward current health for the bar, and LateUpdate turns the
 * frame's totals into floating text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

public abstract class SensitiveValue<T>
{
    private T value;
    protected abstract byte[] GetBytes(T value);
    protected abstract T FromBytes(byte[] bytes);
    protected abstract bool Consistent(T lhs, T rhs);

    /// <summary>
    /// A scratch buffer that is zeroed again after every encode or decode.
    /// </summary>
    private byte[] workingBytes;
    private byte[] valueBytes;
    /// <summary>
    /// The random mask is fixed at construction; SetValue reuses it, so GetBytes must always return
    /// the same length.
    /// </summary>
    private byte[] randomBytes;
    
    public SensitiveValue(T t)
    {
        value = t;
        workingBytes = GetBytes(t);
        valueBytes = new byte[workingBytes.Length];
        randomBytes = new byte[workingBytes.Length];
        for (int i = 0; i < workingBytes.Length; i++)
        {
            // Random.value * 255 truncates to a byte in 0..255, with 255 reached only when the
            // value is exactly 1.
            randomBytes[i] = (byte)(UnityEngine.Random.value * 255.0f);
            byte p_byte = (byte)(randomBytes[i] ^ Singleton<Session>.Instance.GetProtectionByte(i));
            // The stored byte is random ^ protection ^ value. GetValue applies the same two XORs
            // to recover the value byte.
            valueBytes[i] = (byte)(p_byte ^ workingBytes[i]);
            workingBytes[i] = 0;
        }
    }

    /// <summary>
    /// Any int use, such as arithmetic, comparisons or Mathf.Clamp, goes through GetValue and its
    /// consistency check.
    /// </summary>
    public static implicit operator T (SensitiveValue<T> d) 
    {
        return d.GetValue();
    }

    private T GetValue()
    {
        for(int i = 0; i < workingBytes.Length; i++)
        {
            byte p_byte = (byte) (randomBytes[i] ^ Singleton<Session>.Instance.GetProtectionByte(i));
            workingBytes[i] = (byte)(p_byte ^ valueBytes[i]);
        }

        T result = FromBytes(workingBytes);
        for (int i = 0; i < workingBytes.Length; i++)
        {
            workingBytes[i] = 0;
        }

        // The decoded value is compared against the plain copy kept in value.
        if (!Consistent(result, value))
        {
            Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("Failure");
        }
        return result;
    }

    public void SetValue(T input)
    {
        value = input;
        workingBytes = GetBytes(value);
        for (int i = 0; i < workingBytes.Length; i++)
        {
            byte p_byte = (byte)(randomBytes[i] ^ Singleton<Session>.Instance.GetProtectionByte(i));
            valueBytes[i] = (byte)(p_byte ^ workingBytes[i]);
            workingBytes[i] = 0;
        }
    }
}


public class SensitiveInt : SensitiveValue<int>
{
    public SensitiveInt(int t) : base(t)
    {

    }
    /// <summary>
    /// BitConverter uses machine byte order, and ToInt32 reads it back in the same order, so the
    /// round trip holds.
    /// </summary>
    protected override byte[] GetBytes(int value)
    {
        return BitConverter.GetBytes(value);
    }

    protected override int FromBytes(byte[] bytes)
    {
        return BitConverter.ToInt32(bytes, 0);
    }

    protected override bool Consistent(int lhs, int rhs)
    {
        return lhs == rhs;
    }
}

public class HealthComponent : MonoBehaviour
{
    [HideInInspector]
    public int PreviewHealthDelta = 0;

    SensitiveInt _CurrentHealth;

    int baseHealth;

    public static float TextBounceScale = 1.2f;
    public static float HealthChangeSpeed = 2.0f;

    /// <summary>
    /// The displayed health, which trails the real value so the bar and text animate.
    /// </summary>
    float _DelayedHealthValue;
    public Combatant WhoKilled { get; set; }

    Combatant Combatant;

    /// <summary>
    /// The fill's original material, captured in Start; swapping between it and null makes the bar
    /// flash.
    /// </summary>
    UnityEngine.Material CachedHealthMaterial;

    int maxHealthOffset;
    public int MaxHealthOffset
    {
        get
        {
            return maxHealthOffset;
        }
        set
        {
            maxHealthOffset = value;

            // Changing the offset re-clamps current health. For example, base 50 at full with an
            // offset of -10 drops current health to 40; raising the offset does not raise current
            // health.
            _CurrentHealth.SetValue(Mathf.Clamp(_CurrentHealth, 0, MaxHealth));
        }
    }

    public int CurrentHealth
    {
        get
        {
            return (int)_CurrentHealth;
        }
    }

    public int UnmodifiedMaxHealth
    {
        get
        {
            return baseHealth;
        }
    }

    public int MaxHealth
    {
        get
        {
            // The maximum is at least 1, so HealthPercent and the bar fill never divide by zero.
            // For example, base 5 with an offset of -8 gives 1.
            var h =  baseHealth + maxHealthOffset;
            if (h <= 0)
                h = 1;
            return h;
        }
        set
        {
            // Setting a new base refills current and delayed health to the new maximum.
            baseHealth = value;
            ResetValues();
        }
    }

    public float HealthPercent { get {

            return (((float)(int)_CurrentHealth) / ((float)MaxHealth));
        } }

    void Awake()
    {
        // The SensitiveInt must exist before ResetValues reads MaxHealth into it.
        _CurrentHealth = new SensitiveInt(0);
        ResetValues();
        Combatant = GetComponent<Combatant>();
    }

    void Start()
    {
        // Start assumes Combatant.UI is already assigned.
        CachedHealthMaterial = Combatant.UI.HealthBarFill.material;
    }

    public void ResetValues()
    {
        _CurrentHealth.SetValue(MaxHealth);
        _DelayedHealthValue = MaxHealth;
    }

    public void DebugFullyHeal()
    {

    }

    public void DebugSetAlmostDead()
    {

    }

    /// <summary>
    /// Passing immediate false leaves the delayed value behind, so the bar animates to the new
    /// health.
    /// </summary>
    public void SetHealth(int health, bool immediate = true)
    {
        _CurrentHealth.SetValue(health);
        if (immediate)
            _DelayedHealthValue = _CurrentHealth;
    }

    void Update()
    {
        int prev_delayed_value = (int)Mathf.Round(_DelayedHealthValue);
        if (_DelayedHealthValue != (int)_CurrentHealth)
        {
            // Eases at a rate of 2 per second. For example, at 60 fps, going from 100 toward 40,
            // the first step gives 98.
            _DelayedHealthValue = Mathf.Lerp(_DelayedHealthValue, _CurrentHealth, Time.deltaTime * HealthChangeSpeed);
        }

        // A change means the rounded displayed number moved, not just the float.
        var changed_this_frame = prev_delayed_value != (int)Mathf.Round(_DelayedHealthValue);


        if (Combatant && Combatant.UI)
        {
            if (changed_this_frame)
            {
                // The material toggles on each frame the number changes, giving a flicker while
                // health drains.
                flash = !flash;
                if (flash)
                    Combatant.UI.HealthBarFill.material = CachedHealthMaterial;
                else
                    Combatant.UI.HealthBarFill.material = null;
            }
            else
            {
                Combatant.UI.HealthBarFill.material = null;
            }

            var delayed_health = (int)Mathf.Round(_DelayedHealthValue);
            Combatant.UI.HealthBarText.text = delayed_health.ToString();
            
            // The text and fill follow the delayed value, not current health.
            float p = (float)delayed_health / (float)MaxHealth;

            Combatant.UI.HealthBarPreviewFill.color = Color.clear;

            Combatant.UI.HealthBarFill.fillAmount = p;

            if (changed_this_frame)
            {
               Combatant.UI.HealthBarText.transform.localScale = new Vector3(TextBounceScale, TextBounceScale, TextBounceScale);
            }
            else
            {
                Combatant.UI.HealthBarText.transform.localScale = Vector3.Lerp(Combatant.UI.HealthBarText.transform.localScale, Vector3.one, Time.deltaTime * 30.0f);
            }
        }
    }

    private void LateUpdate()
    {
        // wait until late update to display health changes to allow float perks which modify them
        // without this theres a lot of duplicated code and the UI is frame lagged
        DisplayHealthChange();
    }

    public string WeaknessToDisplay { get; set; }

    public void DisplayHealthChange()
    {
        if (HealChangeThisFrame > 0)
        {
            CombatantLog.CreateFloater(Game.FloatyTextType.Heal, Combatant, HealChangeThisFrame.ToString());
        }
        if (DamageChangeThisFrame > 0)
        {
            CombatantLog.CreateFloater(Game.FloatyTextType.Damage, Combatant, DamageChangeThisFrame.ToString());
        }
        HealChangeThisFrame = 0;
        DamageChangeThisFrame = 0;

        if (ShieldChangeThisFrame > 0)
        {
            CombatantLog.CreateFloater(Game.FloatyTextType.ShieldDamage, Combatant, ShieldChangeThisFrame.ToString());
        }
        ShieldChangeThisFrame = 0;

        if (!string.IsNullOrEmpty(WeaknessToDisplay))
        {
            CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, Combatant, WeaknessToDisplay.Localise());
            WeaknessToDisplay = string.Empty;
        }
    }

    int HealChangeThisFrame = 0;
    int DamageChangeThisFrame = 0;
    int ShieldChangeThisFrame = 0;

    /// <summary>
    /// Clamps health to 0..MaxHealth with no buffs, shields or notifications, and plays the death
    /// animation whenever health ends at zero.
    /// </summary>
    public void RawModifyHealth(int delta)
    {
        _CurrentHealth.SetValue(Mathf.Clamp(_CurrentHealth + delta, 0, MaxHealth));

        if (_CurrentHealth <= 0)
        {
            if (Combatant)
            {
                if (Combatant.Performer)
                {
                    Combatant.Performer.PlayDeathAnimation();
                }
            }
        }
    }

    bool flash;

    /// <summary>
    /// Negative delta is damage and positive delta is healing. Returns the actual change after
    /// buffs, shields and clamping; modifier_types must be non-null when dealing damage.
    /// </summary>
    public int ModifyHealth(int delta, List<string> modifier_types, Combatant damage_dealer, bool ignore_shields, HealthModifier source_effect = null)
    {
        var health_before_hit = (int)_CurrentHealth;

        // don't allow healing on dead characters
        if (delta > 0)
        {
            // Healing a dead combatant does nothing and returns 0.
            if (!IsAlive())
                return 0;
        }

        if (Combatant)
        {
            if (delta < 0)
            {
                delta = Combatant.GetDamageWithBuffs(delta, modifier_types, source_effect, false);
            }
            else
            {
                delta = Combatant.GetHealingWithBuffs(delta, modifier_types, source_effect, false);
            }
        }

        if (delta < 0)
        {
            // Under the debugger's keep-alive, the buffed damage is shown as a floater and
            // returned without touching health.
            if(ActionDebugger.IsActive() &&  ActionDebugger.Instance.ShouldKeepAlive(Combatant))
            {
                DamageChangeThisFrame += -delta;
                return delta;
            }

            BroadcastMessage("OnDamaged", SendMessageOptions.DontRequireReceiver);

            // PIERCE damage always bypasses shields.
            if (modifier_types.Contains("PIERCE"))
            {
                ignore_shields = true;
            }

            if (!ignore_shields)
            {
                var shields = Combatant.GetActiveEffectsOfType<Shield>(false);
                foreach (Shield shield in shields)
                {
                    // Each shield reduces delta through ref, and the loop stops once delta is no
                    // longer negative.
                    int shield_damage = shield.Absorb(ref delta, modifier_types, damage_dealer);
                    ShieldChangeThisFrame += shield_damage;

                    //limit breaks need to know when shields taken damage
                    if (Combatant.LimitBreakCard && shield_damage > 0)
                    {
                        DamageCharge charge = Combatant.LimitBreakCard.GetComponent<DamageCharge>();
                        if (charge)
                        {
                            charge.OnShieldDamageTaken(shield_damage);
                        }
                    }

                    if (damage_dealer && damage_dealer.LimitBreakCard && shield_damage > 0)
                    {
                        DamageCharge charge = damage_dealer.LimitBreakCard.GetComponent<DamageCharge>();
                        if (charge)
                        {
                            charge.OnShieldDamageDealt(shield_damage);
                        }
                    }

                    if (delta >= 0)
                        break;
                }
            }
            // This records damage after shields but before clamping, so it can exceed the health
            // actually lost.
            DamageChangeThisFrame += -delta;
        }

        RawModifyHealth(delta);

        // see if this killed them
        if ((int)_CurrentHealth <= 0 && health_before_hit > 0)
        {
            // Kill credit goes to quests only on the hit that takes health to zero.
            if (Singleton<DungeonFlow>.Instance.PlayerTeam.IsMember(damage_dealer))
            {
                SingletonConfig<QuestManager>.Instance.OnKill(damage_dealer, Combatant);
            }
        }

        // For example, 10 health hit for -25 clamps to 0, giving -10.
        var change_this_hit = (int)_CurrentHealth - health_before_hit;
        if (change_this_hit > 0)
        { 
            HealChangeThisFrame += change_this_hit;
        }


        if (Singleton<DungeonFlow>.Instance.PlayerTeam.IsMember(damage_dealer))
        {
            // A change of zero goes to OnHeal.
            if (change_this_hit < 0)
                SingletonConfig<QuestManager>.Instance.OnDealDamage(damage_dealer, -change_this_hit, Combatant);
            else
                SingletonConfig<QuestManager>.Instance.OnHeal(damage_dealer, change_this_hit, Combatant);
        }

        GoldenMonster gold = GetComponent<GoldenMonster>();
        if (gold)
        {
            // Receives the health lost, which is negative on a heal.
            gold.OnDamaged(-change_this_hit, damage_dealer);
        }

        // Limit-break charge is fed the clamped loss, not the incoming damage.
        if (Combatant.LimitBreakCard && change_this_hit < 0)
        {
            DamageCharge charge = Combatant.LimitBreakCard.GetComponent<DamageCharge>();
            if (charge)
            {
                charge.OnDamageTaken(-change_this_hit);
            }
        }

        if (damage_dealer && damage_dealer.LimitBreakCard && change_this_hit < 0)
        {
            DamageCharge charge = damage_dealer.LimitBreakCard.GetComponent<DamageCharge>();
            if (charge)
            {
                charge.OnDamageDealt(-change_this_hit);
            }
        }


        // While dead, each call overwrites WhoKilled, including with a null dealer.
        if (!IsAlive())
        {
            WhoKilled = damage_dealer;
        }
        return change_this_hit;
    }

    public bool Resurrecting { get; set; }

    public bool IsAlive()
    {
        return ((int)_CurrentHealth) > 0;
    }

    public bool IsAliveOrResurrecting()
    {
        return ((int)_CurrentHealth) > 0 || Resurrecting;
    }
}
