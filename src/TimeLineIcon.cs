/*
 * Draws one turn-order entry: the combatant's portrait, an element-coloured pip and either the
 * remaining charge turns, a choose-card marker or a current-player marker. Init sets it up after
 * TimeLine takes it from the pool, and Update refreshes the markers and grows the icon while its
 * combatant acts. CalculateChargeTurn, called by TimeLine before sorting, sums the combatant's
 * charge counters, or for a Preview uses the notches of the card being considered plus speed
 * modifiers.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;

public class TimeLineIcon : MonoBehaviour
{
	/// <summary>
	/// Whether there's a preview combatant's action to one side, or whether they're the actual current one to display.
	/// </summary>
	public enum State { Preview, Normal, ChooseCard }

	public SynchronizedGameParticipant Participant { get; set; }
	public RectTransform RT { get; set; }
	public bool JustCreated { get; set; }
	public TimeLineIcon PreviewArrowSource { get; set; }
	public TimeLineTurn CurrentTurn { get; set; }
	public bool Attached { get; set; }

	public Image		Icon = null;
	public Image		TurnBG = null;
	public Image		ChooseCardIcon = null;
	public Image		CurrentPlayerIcon = null;
	public TextMeshProUGUI	TurnNumber = null;
	public Image		Glow = null;
	public Image		TextBG = null;
	public Image		PlacingArrow = null;
	public TextMeshProUGUI	Text = null;
	public State		CurrentState = State.Normal;
	public int			ChargeTurns = 0;
	public GameObject	Flasher = null;

	public void Init( SynchronizedGameParticipant participant, State start_state )
	{
		RT = transform as RectTransform;

		Participant		= participant;
		PreviewArrowSource = null;

		CurrentState = start_state;

		// Populate our turn number
		CalculateChargeTurn();
		// JustCreated makes TimeLine place the icon directly on its first layout pass.
		JustCreated = true;

		Glow.color = new Color( 1.0f, 1.0f, 1.0f, 0.0f );

		Sprite sprite = participant.Combatant.TimeLineSprite.GetReference();
		// Enemies use the enemy team sprite when that reference resolves to one.
		if ( participant.Combatant.Faction == Combatant.EFaction.Enemy && participant.Combatant.EnemyTeamTimeLineSprite.GetReference() )
		{
			sprite = participant.Combatant.EnemyTeamTimeLineSprite.GetReference();
		}

		if ( participant != null && sprite != null )
		{
			TextBG.gameObject.SetActive( false );

			Icon.sprite = sprite;

			// The pip uses the first element, or Neutral if there is none, indexing ElementSprites
			// by the enum's integer value.
			Card.ECardElement element = Card.ECardElement.Neutral;
			if ( participant.Combatant.Elements.Count > 0 )
			{
				element = participant.Combatant.Elements[0];
			}
			TurnBG.sprite = SingletonConfig<CardManager>.Instance.ElementSprites[(int) element].SpeedPip;

			TurnNumber.text = GetChargeTurnText();
		}

		UpdateStateActivation();

		// Animate us in
		if ( Flasher )
		{
			// Choosing and preview icons pop in by scaling the flasher from 0.01 to full size over
			// 0.3 seconds.
			if ( CurrentState == State.ChooseCard || CurrentState == State.Preview )
			{
				Flasher.transform.localScale = new Vector3( 0.01f, 0.01f, 1.0f );
				iTween.ScaleTo( Flasher, iTween.Hash( "scale", new Vector3( 1, 1, 1 ), "time", 0.3f, "easetype", iTween.EaseType.easeInOutSine ) );
			}
		}
	}

	private void OnDisable()
	{
		if ( Flasher )
		{
			// Restores full scale so a tween cut short by disabling does not leave the flasher
			// small when the icon is reused.
			Flasher.transform.localScale = Vector3.one;
		}
	}

	string GetChargeTurnText()
	{
		// Zero or fewer turns show an exclamation mark instead of a number.
		if ( ChargeTurns > 0 )
		{
			return ChargeTurns.ToString();
		}
		else
		{
			return "!";
		}
	}

	private void UpdateStateActivation()
	{
		if ( IsActingCombatant() )
		{
			CurrentPlayerIcon.gameObject.SetActive( true );
			TurnNumber.gameObject.SetActive( false );
			ChooseCardIcon.gameObject.SetActive( false );
		}
		else
		{
			CurrentPlayerIcon.gameObject.SetActive( false );
			TurnNumber.gameObject.SetActive( CurrentState != State.ChooseCard );
			ChooseCardIcon.gameObject.SetActive( CurrentState == State.ChooseCard );
		}
	}

	private bool IsActingCombatant()
	{
		// Preview icons never count as the acting combatant, so only the real entry shows the
		// current-player marker and grows.
		if ( CurrentState != State.Preview )
		{
			if ( Game.Instance.GameManager.IsCombatantPerformingAction( Participant.Combatant ) || Game.Instance.GameManager.IsCombatantReadyToPlayCard( Participant.Combatant, false ) )
			{
				return true;
			}
		}
		return false;
	}

	void Update()
	{
		TurnNumber.text = GetChargeTurnText();

		UpdateStateActivation();

		if ( Game.Instance && Game.Instance.GameManager && Participant != null && Participant.Combatant )
		{
			if ( IsActingCombatant() )
			{
				// The acting icon eases up to 1.2 scale; TimeLine multiplies each icon's height by
				// localScale.y when stacking, so the column spreads around it.
				transform.localScale = Vector3.Lerp( transform.localScale, Vector3.one * 1.2f, Time.deltaTime * 10 );
			}
			else
			{
				transform.localScale = Vector3.one;
			}
		}
	}

	public void ShowInfo()
	{
		if ( Participant != null && Participant.Combatant && Participant.Combatant.UI )
		{
			Participant.Combatant.UI.ShowInfo();
		}
	}

	// Preview cards are calculated within their own icon
	// Everything else uses the versions specific to them
	public void CalculateChargeTurn()
	{
		if ( Participant != null )
		{
			ChargeTurns = Participant != null && Participant.Combatant != null ? GetChargeTurns( Participant.Combatant ) : 0;

			// For a Preview the notch count comes from the dragged card, else the info box card if
			// this combatant owns it, else the AI's chosen card; with none, the counter total
			// stays. Speed modifiers are then added, so 3 notches with a -1 modifier give 2, and a
			// result below 0 is clamped to 0.
			if ( CurrentState == State.Preview )
			{
				// Preview?
				// Assumption is that the AI hasn't selected a card to play yet, which is fine for player selection
				if ( Participant.Combatant && Participant.Combatant.CardUI && Participant.Combatant.CardUI.DraggedCard )
				{
					ChargeTurns = Participant.Combatant.CardUI.DraggedCard.GetChargeNotches();
				}
				else if ( InfoBoxUI.Instance && InfoBoxUI.Instance.InfoCard && InfoBoxUI.Instance.InfoCard.Owner && InfoBoxUI.Instance.InfoCard.Owner == Participant.Combatant )
				{
					ChargeTurns = InfoBoxUI.Instance.InfoCard.GetChargeNotches();
				}
				else
				{
					CombatantAI ai = Participant.Combatant.GetComponent<CombatantAI>();
					if ( ai && ai.ChosenCard )
					{
						ChargeTurns = ai.ChosenCard.GetChargeNotches();
					}
				}

				// Also apply any modifiers from the card itself
				System.Collections.Generic.List<TurnSpeedModifier> speed_mods = Participant.Combatant.GetComponentsInChildren<TurnSpeedModifier>().ToList();
				ChargeTurns += TurnSpeedModifier.GetCombinedNotches( speed_mods );
			}
			else if ( CurrentState == State.ChooseCard )
			{
				// A choosing icon always shows zero turns.
				ChargeTurns = 0;
			}

			if ( ChargeTurns < 0 ) ChargeTurns = 0;
		}
	}

	/// <summary>
	/// Adds end minus current for each charge counter present, truncating each value to int first:
	/// frozen 5 and 2 with notch 4 and 4 gives 3, and end 4 with current 1.5 counts as 3.
	/// </summary>
	public int GetChargeTurns( Combatant combatant )
	{
		int accum = 0;
		if ( combatant )
		{
			if ( combatant.FrozenCharge )
			{
				int end = (int) combatant.FrozenCharge.ChargeCounter.EndValue;
				int cur = (int) combatant.FrozenCharge.ChargeCounter.CurrentValue;

				accum += ( end - cur );
			}
			if ( combatant.NotchCharge )
			{
				int end = (int) combatant.NotchCharge.ChargeCounter.EndValue;
				int cur = (int) combatant.NotchCharge.ChargeCounter.CurrentValue;

				accum += ( end - cur );
			}
		}
		return accum;
	}
}
