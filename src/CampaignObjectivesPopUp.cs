/*
 * A pop-up listing a dungeon's three star objectives. Setting Dungeon to a dungeon registers it
 * for back-button closing and fills the stars from the player's star bits for the current
 * difficulty, plus the three objective texts; setting null destroys the pop-up.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;

public class CampaignObjectivesPopUp : MonoBehaviour, IBackButtonClosable
{
	public Image[] ObjectiveStars;
	public TMPro.TextMeshProUGUI[] ObjectiveText;

	void Update ()
	{
		
	}

	public DungeonBase Dungeon
	{
		set
		{
			DungeonBase dungeon = value;
			if (dungeon != null)
			{
				Singleton<ButtonInputManager>.Instance.AddUIToClose(this);
				
				int numStars = Singleton<Session>.Instance.Player.GetDungeonStars(dungeon);
                // Uses the same three-bits-per-difficulty layout as the campaign node: bits 0 to 2
                // for normal, shifted by 3 for elite and by 6 for epic.
                for (int i = 0; i < 3; ++i)
                {
                    int bit = 1 << i;
                    if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
                    {
                        bit <<= 3;
                    }
                    else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
                    {
                        bit <<= 6;
                    }
                    ObjectiveStars[i].gameObject.SetActive((bit & numStars) != 0);
                }

                ObjectiveText[0].text = string.Format("DC_COMPLETE_STAR".Localise());
                // The turn and health objectives are formatted with limits that depend on the
                // current difficulty.
                ObjectiveText[1].text = string.Format("DC_TURN_STAR".Localise(), dungeon.GetMaxTurns(Singleton<DungeonFlow>.Instance.Difficulty));
                ObjectiveText[2].text = string.Format("DC_HEALTH_STAR".Localise(), dungeon.GetRequiredHealthPercent(Singleton<DungeonFlow>.Instance.Difficulty));

			}
			else
			{
				Close();
			}
		}
	}
	
	public void Close()
	{
		Destroy (this.gameObject);
	}
	
}
