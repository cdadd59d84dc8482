/*
 * Fills a battle-log result panel for one arena battle, always from the local player's side.
 * Initialise decides win or loss and attack or defence by comparing player ids, then fills the
 * header, the score delta and both sides' panels. SetUpHeroes builds a hero card for each
 * participant archetype it can find.
 */
using TMPro;
using UnityEngine;

public class ArenaBattleResultUI : MonoBehaviour
{
	public TextMeshProUGUI victoryDefeat;
	public TextMeshProUGUI points;
	public TextMeshProUGUI time;
	public TextMeshProUGUI attackDefense;

	public Transform playerHeroPanel;
	public TextMeshProUGUI playerPowerScore;
	public TextMeshProUGUI playerScore;

	public TextMeshProUGUI opponentName;
	public Transform opponentHeroPanel;
	public TextMeshProUGUI opponentPowerScore;
	public TextMeshProUGUI opponentScore;

	public Color winColor;
	public Color loseColor;

	public GameObject heroSlotPrefab;

	public void Initialise(ArenaBattle battle)
	{
		bool is_our_initiation = battle.initiator.playerId == Session.Instance.PlayerId;
		bool did_we_win = battle.winner == Session.Instance.PlayerId;

		// Despite the names, "attacker" is the local player's side whenever the local player is
		// one of the two participants: the initiator if they started the battle, the opponent
		// otherwise. "defender" is the other side.
		ArenaBattleParticipant attacker = is_our_initiation ? battle.initiator : battle.opponent;
		ArenaBattleParticipant defender = is_our_initiation ? battle.opponent : battle.initiator;

		// Victory or defeat?
		victoryDefeat.text = did_we_win ? "GW_TITLE_VICTORY".Localise() : "ARENA_BATTLELOG_DEFEAT".Localise();
		victoryDefeat.color = did_we_win ? winColor : loseColor;
		
		// The sign follows the result; a win with totalScore 12 shows "+12", and a loss shows
		// "-12".
		points.text = (did_we_win ? "+" : "-");
		points.text += battle.totalScore.ToString();
		// endOfBattleTimestamp is read as milliseconds and formatted as a TimeSpan.
		time.text = System.TimeSpan.FromMilliseconds(battle.endOfBattleTimestamp).ToTimestampString();
		attackDefense.text = is_our_initiation ? "ARENA_BATTLELOG_ATTACK".Localise() : "ARENA_BATTLELOG_DEFENSE".Localise();

		SetUpHeroes(attacker.archetypeData, playerHeroPanel);
		playerPowerScore.text = string.Format("ARENA_ENEMY_POWER_SCORE".Localise(), attacker.powerScore);
		playerScore.text = string.Format("{0}", attacker.scoreBeforeBattle);

		opponentName.text = defender.playerName;
		SetUpHeroes(defender.archetypeData, opponentHeroPanel);
		opponentPowerScore.text = string.Format("ARENA_ENEMY_POWER_SCORE".Localise(), defender.powerScore);
		opponentScore.text = string.Format("{0}", defender.scoreBeforeBattle);
	}

	private void SetUpHeroes(System.Collections.Generic.List<ArenaArchetypeData> data, Transform panel)
	{
		foreach (ArenaArchetypeData archetype_data in data)
		{
			// Find the Archetype
			int archetype_index = SingletonConfig<ArchetypeManager>.Instance.archetypes.FindIndex(x => x.Id == archetype_data.archetypeId);
			if (archetype_index > -1)
			{
				// Instantiate clones the shared archetype template, so setting the recorded Level
				// on the copy leaves the template unchanged. The copy is parented under this
				// panel.
				GameObject archetype_go = GameObject.Instantiate(SingletonConfig<ArchetypeManager>.Instance.archetypes[archetype_index].gameObject);
				archetype_go.transform.SetParent(transform);
				archetype_go.GetComponent<Archetype>().Level = archetype_data.archetypeLevel;
				GameObject holder = GameObject.Instantiate<GameObject>(heroSlotPrefab);
				holder.transform.SetParent(panel, false);
				GameObject collectionItem_go = GameObject.Instantiate<GameObject>(SingletonConfig<Globals>.Instance.heroCollectionItem.gameObject);
				collectionItem_go.GetComponent<HeroCollectionItem>().Archetype = archetype_go.GetComponent<Archetype>();
				// The level bar is hidden, so each card shows only the hero.
				collectionItem_go.GetComponent<HeroCollectionItem>().levelBarParent.SetActive(false);
				collectionItem_go.transform.SetParent(holder.transform, false);
			}
		}
	}
}
