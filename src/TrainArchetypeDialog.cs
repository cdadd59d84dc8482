/*
 * Shows one archetype's training details (super power, element, power score, level, experience,
 * health gain and gold cost) and wires the train button so that it sends a training command to the
 * server. SetArchetype stores the archetype and calls Refresh, which fills every widget from it.
 * Train runs only from the button. It spends the gold first, then queues the command, and when the
 * response validates it updates the archetype and refreshes this dialog and the related windows.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TrainArchetypeDialog : MonoBehaviour 
{

	public Button trainButton;
	public TextMeshProUGUI talentPoints;

	public TextMeshProUGUI superPowerName;
	public Image superPowerIcon;

	public TextMeshProUGUI heroLevel;
	public Image xpBar;
	public TextMeshProUGUI xpText;

	public TextMeshProUGUI health;

	public Color costDefaultColor;
	public Color costNotEnoughColor;
	public TextMeshProUGUI gold;
    
	public Image elementIcon;
	public TextMeshProUGUI powerScore;

	private Archetype Archetype { get; set; }

	private void Start()
	{
		
	}

	public void SetArchetype(Archetype a)
	{
		Archetype = a;
		Refresh();
	}
	
	public void Refresh()
	{
		// The first element picks both the element icon and the colour of the super power name, so
		// the archetype must be set through SetArchetype before Refresh runs.
		CardManager.ElementalSprites elementalSprites = CardManager.Instance.ElementSprites[(int)Archetype.elements[0]];

		// Refresh can run many times, so clearing first keeps Train from being added more than
		// once.
		trainButton.onClick.RemoveAllListeners();

        
		// Hook up the super power
		if (superPowerName != null && superPowerIcon != null && Archetype.Abilities.Count > 0)
		{
			superPowerName.text = Archetype.Abilities[0].abilityName.Localise();
			superPowerName.color = elementalSprites.dungeonInfoColor;
			superPowerIcon.sprite = Archetype.Abilities[0].icon;
		}

		// Hook up the element icon and color
		elementIcon.sprite = elementalSprites.ElementIcon;

		powerScore.text = string.Format("{0}", Arena.Instance.GetPowerScore(new List<Archetype>() {Archetype}, true));

		// Level and cap are zero-based and shown one-based: level 2 with cap 4 reads as 3 and 5.
		heroLevel.text = string.Format("TAVERN_HERO_LEVEL".Localise(), Archetype.Level + 1, Session.Instance.Player.ArchetypeLevelCap + 1);
		// Fill ratio of the bar: 50 experience out of 200 needed gives 0.25.
		var pct = (float)Archetype.Experience / (float)Archetype.GetExperienceToNextLevel(Archetype.Level);
		xpBar.fillAmount = pct;
		xpText.text = string.Format("{0}/{1}", Archetype.Experience, Archetype.GetExperienceToNextLevel(Archetype.Level));

		// The localised label is argument {2} but prints first, then current health, the sprite,
		// and health at the next level.
		health.text = string.Format("{2}: {0} <sprite=6> {1}", Archetype.GetHealth(Archetype.Level), Archetype.GetHealth(Archetype.Level + 1), "TAVERN_HP2".Localise());
		gold.text = string.Format("{0}", Archetype.TrainCost);
		gold.color = Session.Instance.Player.Gold >= Archetype.TrainCost ? costDefaultColor : costNotEnoughColor;
		trainButton.GetComponentInChildren<TextMeshProUGUI>().text = "TAVERN_TRAIN_HERO".Localise();
		trainButton.onClick.AddListener(Train);

		if (talentPoints)
		{
			var points = Archetype.SkillPoints;
			
			if (points > 0)
			{
				talentPoints.transform.parent.gameObject.SetActive(true);
				talentPoints.text = points.ToString();
			}
			else
			{
				talentPoints.transform.parent.gameObject.SetActive(false);
			}

		}

		// This runs after AddListener, so until the step is completed it removes the listener
		// again and greys out the button.
		if (!Onboarding.OnboardingManager.Instance.HasCompleted("AllowTrainHeroes"))
		{
			trainButton.onClick.RemoveAllListeners();
			var uiDesaturate = trainButton.gameObject.AddComponent<UIDesaturate>();
			uiDesaturate.SetDesaturation(1);
		}
	}

	private void Train()
	{
		// Can't train more
		if (Session.Instance.Player.ArchetypeLevelCap <= Archetype.Level)
		{
			MessageBoxManager.Instance.Enqueue(
				"TAVERN_MORE_FAME_TO_TRAIN".Localise(),
				true,
				new List<MessageBox.ButtonData>()
				{
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				});
			return;
		}

		int cost = Archetype.TrainCost;

		// The server command is built only inside the callback that SpendGold is given.
		Session.Instance.Player.SpendGold(cost, delegate
		{
			// Pushed here and popped when the response validates.
			ConnectingUI.Instance.Push();

			// Perform the Command
			var command = new CommandManager.Command();
			command.cmd = "train_archetype";
			command.args.Add("archetype", Archetype.Id);

			var packet = new CommandManager.Packet();
			packet.commands.Add(command);
			packet.validate = delegate(object response)
			{
				ConnectingUI.Instance.Pop();
				
				// Experience is set on the local archetype before Refresh so that the bar and text
				// are redrawn from it.
				Archetype.Experience = Archetype.ExperienceToNextLevel;
				Refresh();
			
				HeroManagementUI.Instance.Refresh();
				QuestManager.Instance.OnTrainArchetype(Archetype);
				ProgressEvents.Instance.Show(ProgressEvents.EventType.ArchetypeLevel);
			
				if (FrontEnd.Instance.teamOrderWindow.IsOpen())
					FrontEnd.Instance.teamOrderWindow.Refresh();

				Analytics.OnArchetypeTrain(Archetype, cost);

				return true;
			};

			CommandManager.Instance.AddPacket(packet);
		});
	}

	public void ShowSuperPowerInfo()
	{
	}
}
