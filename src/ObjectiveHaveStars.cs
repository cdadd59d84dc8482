/*
 * Star objectives over dungeons, either across a location (a dungeon sequence) or one dungeon,
 * optionally at a single difficulty. A dungeon's stars are read as a bit mask with three bits per
 * difficulty, decoded by CountStars. ObjectiveStars supplies the description key, the navigation
 * filter and the decoder, while ObjectiveHaveStars recounts all matching stars on each collection
 * and sets progress to the total. Subclasses pick the localisation key root through QuestTagRoot.
 */
using System;
using System.Linq;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

public abstract class ObjectiveStars : ObjectiveBase
{
    public enum EType
    {
        Location,
        Dungeon
    }

    /// <summary>
    /// Chooses whether location or dungeon applies; the inspector shows only the matching field,
    /// and counting and filtering ignore the other.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(StringEnumConverter))]
    public EType type = EType.Location;
    [JsonProperty]
    public bool specificDifficulty = false;
    [Inspect("IsSpecificDifficulty")]
    [JsonProperty]
    [JsonConverter(typeof(StringEnumConverter))]
    public DungeonBase.EDungeonDifficulty difficulty;
    [Inspect("IsDungeon")]
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceConverter))]
    [Help(HelpType.Info, "Leave blank for any dungeon")]
    public Dungeon dungeon = null;
    [Inspect("IsLocation")]
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceConverter))]
    [Help(HelpType.Info, "Leave blank for any location")]
    public DungeonSequence location = null;

    public abstract string QuestTagRoot { get; }

    bool IsSpecificDifficulty() { return specificDifficulty; }
    bool IsDungeon() { return !IsLocation(); }
    bool IsLocation() { return type == EType.Location; }

    /// <summary>
    /// The base versions count nothing and return 0; ObjectiveHaveStars overrides both.
    /// </summary>
    public virtual int OnRefreshStarCount()
    {
        return 0;
    }

    public virtual int OnCollectStars(DungeonBase collect_dungeon, DungeonBase.EDungeonDifficulty difficulty, int stars)
    {
        return 0;
    }

    public override string Description
    {
        get
        {
            // Builds the key from suffixes: root QS_HAVE_STARS with a location set and ELITE
            // difficulty gives QS_HAVE_STARS_LOCATION_ELITE, formatted with quantity and the
            // location's localised name; without a location only quantity is passed.
            string text = QuestTagRoot;
            if (type == EType.Location)
            {
                if (location) { text += "_LOCATION"; }
                if (specificDifficulty) { text += "_" + difficulty.ToString(); }
                if (location) { return string.Format(text.Localise(), quantity, location.dungeonSequenceName.Localise()); }
                else { return string.Format(text.Localise(), quantity); }
            }
            else
            {
                if (dungeon) { text += "_DUNGEON"; }
                if (specificDifficulty) { text += "_" + difficulty.ToString(); }
                if (dungeon) { return string.Format(text.Localise(), quantity, dungeon.dungeonName.Localise()); }
                else { return string.Format(text.Localise(), quantity); }
            }
        }
    }

    public override void Go()
    {
        if (Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenDungeon"))
        {
            QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
            return;
        }

        // The first callback sets up the team; the second decides which dungeon and difficulty
        // pairs are offered, following the type, target and difficulty settings.
        GoToRelevantDungeonUI.Open(() => { SetUpTeam(); }, (DungeonBase d, DungeonBase.EDungeonDifficulty diff) =>
        {
            if (type == EType.Location)
            {
                if (specificDifficulty)
                {
                    if (location)
                    {
                        return diff == difficulty && location.dungeons.Find(x => x.Id == d.Id) != null;
                    }
                    else
                    {
                        return diff == difficulty;
                    }
                }
                else
                {
                    if (location)
                    {
                        return location.dungeons.Find(x => x.Id == d.Id) != null;
                    }
                }
                // Location type with no location and no fixed difficulty accepts every dungeon.
                return true;
            }

            //Dungeon
            if (specificDifficulty)
            {
                if (dungeon)
                {
                    return diff == difficulty && d.Id == dungeon.Id;
                }
                else
                {
                    return diff == difficulty;
                }
            }

            if (dungeon)
            {
                return d.Id == dungeon.Id;
            }

            return true;
        });
    }

    /// <summary>
    /// Counts set bits in the difficulty's three-bit group: NORMAL reads bits 0 to 2, ELITE 3 to 5,
    /// EPIC 6 to 8. For stars 43 (bits 0, 1, 3 and 5), NORMAL gives 2, ELITE 2 and EPIC 0. Any
    /// other difficulty keeps offset 0 and reads the NORMAL bits.
    /// </summary>
    protected int CountStars(int stars, DungeonBase.EDungeonDifficulty difficulty)
    {
        int count = 0;
        int offset = 0;

        switch (difficulty)
        {
            case DungeonBase.EDungeonDifficulty.NORMAL:
                offset = 0;
                break;
            case DungeonBase.EDungeonDifficulty.ELITE:
                offset = 3;
                break;
            case DungeonBase.EDungeonDifficulty.EPIC:
                offset = 6;
                break;
        }

        for (int i = offset; i < offset + 3; ++i)
        {
            // Shift binds tighter than &, so this tests bit i of stars.
            if ((stars & 1 << i) != 0)
                ++count;
        }

        return count;
    }
}
public class ObjectiveHaveStars : ObjectiveStars
{
    public override int OnCollectStars(DungeonBase collect_dungeon, DungeonBase.EDungeonDifficulty difficulty, int stars)
    {
        // Collection ignores its arguments and recounts everything, so collecting the same stars
        // again does not add them twice.
        return OnRefreshStarCount();
    }

    public override int OnRefreshStarCount()
    {
        int count = 0;

        if (type == EType.Location)
        {
            if (location)
            {
                // A specific location sums over all its dungeons without checking whether they are
                // open.
                foreach (var x in location.dungeons)
                {
                    if (specificDifficulty)
                    {
                        count += CountStars(Session.Instance.Player.GetDungeonStars(x), difficulty);
                    }
                    else
                    {
                        foreach (DungeonBase.EDungeonDifficulty y in Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>())
                        {
                            count += CountStars(Session.Instance.Player.GetDungeonStars(x), y);
                        }
                    }
                }
            }
            else
            {
                foreach (var dungeonSequence in DungeonManager.Instance.dungeonSequences)
                {
                    foreach (var dungeon in dungeonSequence.dungeons)
                    {
                        // For any location, only dungeons open on NORMAL are counted, even when a
                        // specific difficulty is set.
                        if (DungeonManager.Instance.IsDungeonOpen(dungeon, DungeonBase.EDungeonDifficulty.NORMAL))
                        {
                            if (specificDifficulty)
                            {
                                count += CountStars(Session.Instance.Player.GetDungeonStars(dungeon), difficulty);
                            }
                            else
                            {
                                foreach (DungeonBase.EDungeonDifficulty y in Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>())
                                {
                                    count += CountStars(Session.Instance.Player.GetDungeonStars(dungeon), y);
                                }
                            }
                        }
                    }
                }
            }
        }
        else if (dungeon)
        {
            if (specificDifficulty)
            {
                count = CountStars(Session.Instance.Player.GetDungeonStars(dungeon), difficulty);
            }
            else
            {
                foreach (DungeonBase.EDungeonDifficulty y in Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>())
                {
                    count += CountStars(Session.Instance.Player.GetDungeonStars(dungeon), y);
                }
            }
        }
        else
        {
            foreach (var dungeonSequence in DungeonManager.Instance.dungeonSequences)
            {
                foreach (var x in dungeonSequence.dungeons)
                {
                    // For any dungeon, openness is checked at the difficulty field's value even
                    // when specificDifficulty is off.
                    if (DungeonManager.Instance.IsDungeonOpen(x, difficulty))
                    {
                        if (specificDifficulty)
                        {
                            count += CountStars(Session.Instance.Player.GetDungeonStars(x), difficulty);
                        }
                        else
                        {
                            foreach (DungeonBase.EDungeonDifficulty y in Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>())
                            {
                                count += CountStars(Session.Instance.Player.GetDungeonStars(x), y);
                            }
                        }
                    }
                }
            }
        }

        // Passes the difference so the total replaces Progress: 7 stars with Progress 4 gives 3.
        return AddProgress(count - Progress);
    }

    public override string QuestTagRoot
    {
        get
        {
            return "QS_HAVE_STARS";
        }
    }
}
