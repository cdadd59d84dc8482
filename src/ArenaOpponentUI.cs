/*
 * Fills an arena opponent card whenever Opponent is set. It writes the name, prefixed by the
 * opponent's arena title when one is present. It then rebuilds one hero cell for each team slot of
 * the current arena week, with level bars hidden, and wraps each cell in opponentSlotPrefab when
 * that is assigned. Finally it shows the power score computed from those heroes and the opponent's
 * score. Setting Opponent needs Arena's CurrentWeek to be non-null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AdvancedInspector;
using TMPro;

public class ArenaOpponentUI : MonoBehaviour
{
    public Text playerName;
    public Button battleButton;

    public Transform heroPanel;
    public TextMeshProUGUI score;
    public TextMeshProUGUI powerScore;
    public List<Archetype> Archetypes { get; set; }

    private Matchmaking.Opponent opponent;
    public Matchmaking.Opponent Opponent
    {
        get {
            return opponent;
        }
        set {

            // With no current week, the error is logged and the stored opponent and display stay
            // unchanged.
            if (SingletonConfig<Arena>.Instance.CurrentWeek == null) {
                Debug.LogError("Can't set opponent. Current Arena Week is null");
                return;
            }

            opponent = value;
            if (opponent.playerTitle != null)
            {
                playerName.text = string.Format("<color=#E8EC9E>{0}</color> {1}", SingletonConfig<Arena>.Instance.GetPlayerTitle(opponent.playerTitle).GetTitle(), opponent.player.PlayerName);
            }
            else {
                playerName.text = opponent.player.PlayerName;
            }


            foreach (Transform child in heroPanel)
            {
                Destroy(child.gameObject);
            }

            // The list is rebuilt on each assignment and holds exactly the archetypes shown, which
            // are then passed to GetPowerScore.
            Archetypes = new List<Archetype>();
            for (int i = 0; i < SingletonConfig<Arena>.Instance.CurrentWeek.teamSize; i++)
            {
                // The opponent's first teamSize archetypes are read in order, so the player needs
                // at least that many.
                Archetype herocellArchetype = opponent.player.Archetypes[i];
                var go = Instantiate(SingletonConfig<Globals>.Instance.heroCollectionItem.gameObject);
                //Dont show level bar
                go.GetComponent<HeroCollectionItem>().Archetype = herocellArchetype;
                go.GetComponent<HeroCollectionItem>().levelBarParent.SetActive(false);
                if(opponentSlotPrefab != null)
                {
                    var slot = Instantiate(opponentSlotPrefab);
                    go.transform.SetParent(slot.transform, false);
                    slot.transform.SetParent(heroPanel, false);
                } else {
                    go.transform.SetParent(heroPanel, false);
                }

                Archetypes.Add(herocellArchetype);
            }

            var power = SingletonConfig<Arena>.Instance.GetPowerScore(Archetypes, false);
            string powerText = string.Empty;
            // When there is no battle button, the campaign label is joined with a space. Otherwise
            // the arena string is used as a format with the power in place of {0}.
            if (battleButton == null)
		 	{
			 	powerText = "CAMPAIGN_ENEMY_POWER".Localise() + " " + power;
		 	} else {
			 	powerText = string.Format("ARENA_ENEMY_POWER_SCORE".Localise(), power);
		 	}
			
            powerScore.text = powerText;
            score.text = opponent.opponentScore.ToString();
            
        }
    }

    public GameObject opponentSlotPrefab;
}
