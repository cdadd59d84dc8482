/*
 * Serializable table that maps upgrade levels to the skill level each one requires, grouped under
 * a category string.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class UpgradeSkillLevelCap
{
    [Serializable]
    public class RequiredSkillLevel
    {
        public int upgradeLevel;
        public int skillLevel;
    }

    public string category;
    public List<RequiredSkillLevel> upgradeLevelCaps = new List<RequiredSkillLevel>();

    /// <summary>
    /// Uses the first entry whose upgradeLevel equals level; a level with no entry requires skill
    /// 0.
    /// </summary>
    public int GetSkillLevelRequired(int level)
    {
        int index = upgradeLevelCaps.FindIndex(x => x.upgradeLevel == level);
        if (index == -1)
            return 0;

        return upgradeLevelCaps[index].skillLevel;
    }

    /// <summary>
    /// Shows at most the first two pairs; entries (2,5) and (3,8) give "category: 2 - 5, 3 - 8,
    /// ...", and the ellipsis appears whenever there are two or more.
    /// </summary>
    public override string ToString()
    {
        if (upgradeLevelCaps.Count == 0)
            return string.Format("{0}", category);
        else if (upgradeLevelCaps.Count == 1)
            return string.Format("{0}: {1} - {2}", 
                category, upgradeLevelCaps[0].upgradeLevel, upgradeLevelCaps[0].skillLevel);
        else
            return string.Format("{0}: {1} - {2}, {3} - {4}, ...", 
                category, upgradeLevelCaps[0].upgradeLevel, upgradeLevelCaps[0].skillLevel,
                upgradeLevelCaps[1].upgradeLevel, upgradeLevelCaps[1].skillLevel);
    }
}
