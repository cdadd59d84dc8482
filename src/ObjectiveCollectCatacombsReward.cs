/*
 * Quest objective completed by collecting the rewards of a set dungeon on a set Gauntlet floor;
 * the inherited quantity serves as the dungeon number, and floor is stored zero-based.
 */
using UnityEngine;

public class ObjectiveCollectCatacombsReward : ObjectiveCollectGauntletReward
{
    public ObjectiveCollectCatacombsReward()
    {
    }

    public override string Description
    {
        get
        {
            string objDescription = string.Format("Collect the rewards from Dungeon {0} in floor {1} of the Gauntlet.".Localise("QS_COLLECT_CATACOMBS_REWARDS"), quantity, (floor + 1));
            return objDescription;
        }
    }

    public override int OnCollectGauntletRewards(int gauntlet_floor, int room)
    {
        // Example: with quantity 3 on floor 1, collecting room 2 there adds progress 3, while room
        // 1 or another floor adds nothing.
        if (room + 1 >= quantity && floor == gauntlet_floor)
        {
            return AddProgress(room + 1);
        }

        return 0;
    }

    public override void Go()
    {
        Singleton<FrontEnd>.Instance.OnLocationTapped(2);
    }

}
