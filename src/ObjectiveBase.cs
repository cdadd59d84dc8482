using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// One goal of a Quest, a component beside it: counts progress up to quantity; subclasses turn game
/// events into progress.
/// </summary>
public abstract class ObjectiveBase : ConfigResource
{
	public const string LINE_BREAK = "\n";

	/// <summary>
	/// An objective's saved progress, by its config id.
	/// </summary>
	public class Persistence
	{
		public string configId;
		public int progress;
	}

	[JsonProperty]
	public int quantity = 1;

	[JsonProperty]
	public string OverrideDescription = string.Empty;

	[JsonProperty]
	public bool withBrag;

	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	public BragBase brag;

	public int Progress { get; set; }

	public bool Complete
	{
		get { return Progress >= quantity; }
	}

	public abstract string Description { get; }

	public virtual void Go()
	{
	}

	protected virtual void Start()
	{
		if (withBrag && brag != null && !Complete)
		{
			Singleton<BragManager>.Instance.RegisterDailyQuestBrag(brag);
		}
	}

	public void DeregisterBrag()
	{
		if (withBrag && brag != null)
		{
			Singleton<BragManager>.Instance.DeregisterDailyQuestBrag(brag);
		}
	}

	/// <summary>
	/// Adds to progress, kept within 0..quantity; returns the change actually made (0 once
	/// complete).
	/// </summary>
	protected int AddProgress(int amount)
	{
		if (Complete)
		{
			return 0;
		}
		int previous = Progress;
		Progress = Math.Max(0, Math.Min(quantity, Progress + amount));
		return Progress - previous;
	}

	public bool IsDailyQuest()
	{
		Quest quest = GetComponent<Quest>();
		return quest != null && quest.IsDailyQuest();
	}

	/// <summary>
	/// Progress toasts are shown only for quests still running.
	/// </summary>
	public bool IsValidToDisplayProgressNotification()
	{
		Quest quest = GetComponent<Quest>();
		return quest != null && !SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(quest.Id);
	}

	/// <summary>
	/// The owned hero a SpecificArchetype quest asks for, or null.
	/// </summary>
	protected Archetype GetRequiredPartyArchetype()
	{
		Quest quest = GetComponent<Quest>();
		if (quest == null || quest.partyRequirement != Quest.PartyRequirement.SpecificArchetype || quest.archetype == null)
		{
			return null;
		}
		return Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == quest.archetype.Id);
	}

	/// <summary>
	/// Puts the heroes the quest's party rule needs at the front of the saved campaign team.
	/// </summary>
	protected void SetUpTeam()
	{
		Quest quest = GetComponent<Quest>();
		if (quest == null || quest.partyRequirement == Quest.PartyRequirement.None)
		{
			return;
		}
		Player player = Singleton<Session>.Instance.Player;
		List<Archetype> matching = player.Archetypes.FindAll(x => quest.IsHeroCorrect(x));
		if (matching.Count == 0)
		{
			return;
		}
		bool only_matching = quest.partyRequirement != Quest.PartyRequirement.SpecificArchetype && quest.requirementAmountType == Quest.PartyRequirementAmount.All;
		int needed = quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype ? 1 : (only_matching ? matching.Count : quest.partyRequirementAmount);
		List<Archetype> team = matching.GetRange(0, Math.Min(needed, matching.Count));
		List<Archetype> saved;
		if (!only_matching && player.TeamOrders.TryGetValue(DungeonFlow.EGameMode.Campaign, out saved) && saved != null)
		{
			team.AddRange(saved.FindAll(x => x != null && !team.Contains(x)));
		}
		player.SetTeamOrder(DungeonFlow.EGameMode.Campaign, team);
	}
}
