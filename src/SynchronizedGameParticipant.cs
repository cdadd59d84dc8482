/// <summary>
/// Wraps a Combatant with its order slots for a synchronized turn and provides three comparison
/// methods in the Comparison&lt;T&gt; shape, which sort participants in ascending order. Both
/// orders start at -1, so unset participants sort first. Charge order puts the participant with
/// fewer remaining charge notches first. For example, 5 available and 2 used (3 left) comes before
/// 4 available and 0 used (4 left). When the remaining counts are equal, the lower CardPlayOrder
/// comes first.
/// </summary>
public class SynchronizedGameParticipant
{
    public Combatant Combatant;

    public int ActionOrder;

    public int CardPlayOrder;

    public SynchronizedGameParticipant(Combatant c) {
        Combatant = c;
        ActionOrder = -1;
        CardPlayOrder = -1;
    }

    public int ComparePlayOrder(SynchronizedGameParticipant other) {
        if (other.CardPlayOrder > CardPlayOrder) {
            return -1;
        } else if (other.CardPlayOrder < CardPlayOrder) {
            return 1;
        }
        return 0;
    }

    public int CompareActionOrder(SynchronizedGameParticipant other) {
        if (other.ActionOrder > ActionOrder) {
            return -1;
        } else if (other.ActionOrder < ActionOrder) {
            return 1;
        }
        return 0;
    }

    public int CompareChargeOrder(SynchronizedGameParticipant other) {
        int otherUsed = 0;
        int otherAvail = 0;
        other.Combatant.GetChargeNotches(ref otherAvail, ref otherUsed);
        int otherRemaining = otherAvail - otherUsed;

        int used = 0;
        int avail = 0;
        Combatant.GetChargeNotches(ref avail, ref used);
        int remaining = avail - used;

        if (remaining < otherRemaining) {
            return -1;
        } else if (remaining > otherRemaining) {
            return 1;
        } else if (other.CardPlayOrder > CardPlayOrder) {
            return -1;
        } else if (other.CardPlayOrder < CardPlayOrder) {
            return 1;
        }
        return 0;
    }
}
