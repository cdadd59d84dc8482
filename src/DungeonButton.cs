/*
 * Shows one dungeon's name and status and, if the dungeon is open at the current difficulty,
 * starts it when clicked.
 */
using UnityEngine;

public class DungeonButton : MonoBehaviour
{
    public TMPro.TextMeshProUGUI title;
    public TMPro.TextMeshProUGUI inset;

    public UnityEngine.UI.Image dungeonImage;

    public Dungeon Dungeon
    {
        set
        {
            title.text = value.dungeonName;
            // Only an open dungeon gets a click listener; a locked one shows the locked icon and
            // text and does nothing when clicked.
            if (SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(value, Singleton<DungeonFlow>.Instance.Difficulty))
            {
                if (Singleton<Session>.Instance.Player.HasCompletedDungeon(value))
                {
                    inset.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("Complete");
                }
                else
                {
                    inset.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("New");
                }

                GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
                {
                    Singleton<DungeonFlow>.Instance.Dungeon = value;
                    // Challenge dungeons run in Challenge mode, all others in Campaign mode.
                    Singleton<DungeonFlow>.Instance.GameMode = value.IsChallengeDungeon ? DungeonFlow.EGameMode.Challenge : DungeonFlow.EGameMode.Campaign;

                    Singleton<FrontEnd>.Instance.StartDungeonCrawl();
                    // The dungeon is set before the crawl starts, so StartDungeon runs with the
                    // dungeon chosen here.
                    Singleton<DungeonFlow>.Instance.StartDungeon(0);
                });
            }
            else
            {
                dungeonImage.sprite = Singleton<FrontEnd>.Instance.lockedDungeonIcon;
                inset.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("Locked");
            }
        }
    }
}
