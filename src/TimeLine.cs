/*
 * Keeps a vertical column of pooled turn-order icons for the combatants and slides the panel on or
 * off screen. Callers add icons with AddItem, settle or drop a combatant's preview with
 * FinalisePreview or CancelPreview, and remove icons with KillItem. Each LateUpdate recalculates
 * every icon's charge turns, sorts them, stacks them by height and sizes the background and
 * preview arrow. Removals return the object to IconPool and drop it from Icons.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using AdvancedInspector;
using TMPro;

public class TimeLine : MonoBehaviour
{
	#region Editor fields
	public GameObject		TimeLineIconPrefab = null;
	public RectTransform	IconContainer = null;
	public RectTransform	BG = null;
	public RectTransform	PreviewArrow = null;
	public Image			CurrentTurnHighlight = null;
	public GameObject		CurrentTurnParticles = null;
	#endregion

	#region Private fields
	private List<TimeLineIcon>	Icons;
	private SimplePool			IconPool;

	private float		Delay = 0.0f;
	public float		AIDelayTime = 1.5f;
	#endregion

	#region Private methods
	/// <summary>
	/// OnscreenPos is where the panel was placed in the scene; OffscreenPos is 500 units to its
	/// right, where Awake parks it so it can slide in.
	/// </summary>
	private Vector3 OffscreenPos;
	private Vector3 OnscreenPos;

	void Awake()
	{
		IconPool = new SimplePool( transform, TimeLineIconPrefab );

		Clear();

		OnscreenPos = transform.localPosition;
		OffscreenPos = transform.localPosition + ( Vector3.right * 500 );
		transform.localPosition = OffscreenPos;

		CurrentTurnHighlight.color = new Color( 1.0f, 1.0f, 1.0f, 0.0f );
		CurrentTurnParticles.SetActive( false );
	}

	[Inspect]
	void Clear()
	{
		RemoveAllIcons();
	}

	public void RemoveAllIcons()
	{
		// Every child of IconContainer goes back to the pool, not only those tracked in Icons,
		// before the list is replaced.
		foreach ( Transform child in IconContainer )
		{
			IconPool.ReturnToPool( child.gameObject );
		}

		Icons = new List<TimeLineIcon>();
	}

	public void SortIcons()
	{
		// Sorts by ascending ChargeTurns; on a tie involving a choosing icon, the other icon goes
		// first in the action phase and last outside it, two choosing icons use play order, and
		// other ties use action order. A Normal and a ChooseCard icon both at 2 turns in the
		// action phase give -1, putting the Normal one first. Icons lacking a participant compare
		// by ChargeTurns only.
		Icons.Sort( delegate ( TimeLineIcon x, TimeLineIcon y )
		{
			if ( x && y && x.Participant != null && y.Participant != null )
			{
				if ( x.ChargeTurns != y.ChargeTurns )
				{
					return x.ChargeTurns.CompareTo( y.ChargeTurns );
				}
				else if ( x.CurrentState == TimeLineIcon.State.ChooseCard || y.CurrentState == TimeLineIcon.State.ChooseCard )
				{
					if ( x.CurrentState != TimeLineIcon.State.ChooseCard )
					{
						return Game.Instance.GameManager.IsInActionPhase() ? -1 : 1;
					}
					else if ( y.CurrentState != TimeLineIcon.State.ChooseCard )
					{
						return Game.Instance.GameManager.IsInActionPhase() ? 1 : -1;
					}
					else
					{
						return x.Participant.ComparePlayOrder( y.Participant );
					}
				}
				else
				{
					return x.Participant.CompareActionOrder( y.Participant );
				}
			}
			else
			{
				if ( x && y && x.ChargeTurns != y.ChargeTurns )
				{
					return x.ChargeTurns.CompareTo( y.ChargeTurns );
				}
			}
			return 0;
		} );
	}

	public GameObject AddItem( SynchronizedGameParticipant participant, TimeLineIcon.State state )
	{
		// A combatant gets at most one ChooseCard icon; a second request returns null and creates
		// nothing.
		if ( state == TimeLineIcon.State.ChooseCard )
		{
			for ( int i = 0; i < Icons.Count; i++ )
			{
				if ( Icons[i].CurrentState == state && Icons[i].Participant.Combatant == participant.Combatant ) return null;
			}
		}

		TimeLineIcon preview_source = null;
		// If several match, the last ChooseCard icon of this combatant becomes the arrow source,
		// used only when the new icon is a Preview.
		foreach ( TimeLineIcon icon in Icons )
		{
			if ( participant != null && icon.Participant.Combatant == participant.Combatant && icon.CurrentState == TimeLineIcon.State.ChooseCard )
			{
				preview_source = icon;
			}
		}

		GameObject icon_obj = IconPool.Create( IconContainer );
		if ( icon_obj )
		{
			TimeLineIcon icon_script = icon_obj.GetComponent<TimeLineIcon>();
			icon_script.Init( participant, state );
			Icons.Add( icon_script );

			if ( state == TimeLineIcon.State.Preview && preview_source )
			{
				icon_script.PreviewArrowSource = preview_source;
			}
		}
		return icon_obj;
	}

	/// <summary>
	/// Previews for the combatant become Normal and its ChooseCard icon is removed after the loops,
	/// since removing from Icons inside a foreach over it would throw.
	/// </summary>
	public void FinalisePreview( Combatant combatant )
	{
		// Kill the source icon
		TimeLineIcon preview_source = null;
		foreach ( TimeLineIcon icon in Icons )
		{
			if ( icon.Participant.Combatant == combatant && icon.CurrentState == TimeLineIcon.State.ChooseCard )
			{
				preview_source = icon;
			}
		}

		// Convert the preview icon to normal
		foreach ( TimeLineIcon icon in Icons )
		{
			if ( icon.Participant.Combatant == combatant && icon.CurrentState == TimeLineIcon.State.Preview )
			{
				icon.CurrentState = TimeLineIcon.State.Normal;
			}
		}

		if ( preview_source )
		{
			KillItem( preview_source );
		}
	}

	public void CancelPreview( Combatant combatant )
	{
		TimeLineIcon preview = null;
		foreach ( TimeLineIcon icon in Icons )
		{
			if ( icon.Participant.Combatant == combatant && icon.CurrentState == TimeLineIcon.State.Preview )
			{
				preview = icon;
			}
		}

		if ( preview != null )
		{
			KillItem( preview );
		}
	}

	public void KillItem( SynchronizedGameParticipant participant )
	{
		// Walking backwards keeps indices valid while RemoveAt shifts later entries, so every icon
		// of the combatant is removed.
		for ( int i = Icons.Count - 1; i >= 0; i-- )
		{
			if ( Icons[i].Participant.Combatant == participant.Combatant )
			{
				IconPool.ReturnToPool( Icons[i].gameObject );
				Icons.RemoveAt( i );
			}
		}
	}

	public void KillItem( TimeLineIcon icon )
	{
		for ( int i = Icons.Count - 1; i >= 0; i-- )
		{
			if ( Icons[i] == icon )
			{
				IconPool.ReturnToPool( Icons[i].gameObject );
				Icons.RemoveAt( i );
			}
		}
	}

	[Inspect]
	public void DebugAddDude()
	{
		GameObject icon = AddItem( null, TimeLineIcon.State.Normal );
		if ( icon )
		{
			TimeLineIcon script = icon.GetComponent<TimeLineIcon>();
			if ( script )
			{
				script.ChargeTurns = Icons.Count - 1;
			}
		}
	}

	/// <summary>
	/// The panel shows only while cards should be shown, no camera intro is running and the
	/// ShowTimeLine onboarding step is done.
	/// </summary>
	bool ShouldShow()
	{
		if ( Game.Instance.GameManager.ShouldShowCards() )
		{
			if ( GameCamera.IsActive() && GameCamera.IsDoingIntro() )
			{
				return false;
			}
			if ( SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted( "ShowTimeLine" ) )
			{
				return true;
			}
		}
		return false;
	}

	public void ForceToOnscreenPos()
	{
		transform.localPosition = OnscreenPos;
	}

	#endregion

	void LateUpdate()
	{
		Delay -= Time.deltaTime;

		if ( Game.Instance && Game.Instance.GameManager )
		{
			Color col = CurrentTurnHighlight.color;
			if ( Game.Instance.GameManager.IsPlayingRound() && !Game.Instance.GameManager.IsInCardChargingPhase() )
			{
				// Alpha eases toward 1 during a round outside the card charging phase and snaps to
				// 0 otherwise.
				col.a = Mathf.Lerp( col.a, 1.0f, Time.deltaTime * 5 );

				CurrentTurnParticles.SetActive( true );
			}
			else
			{
				col.a = 0.0f;

				CurrentTurnParticles.SetActive( false );
			}
			CurrentTurnHighlight.color = col;

			// Position us on screen if appropriate
			Vector3 target = ShouldShow() ? OnscreenPos : OffscreenPos;
			// Unscaled time lets the panel slide even while the time scale is zero.
			transform.localPosition = Vector3.Lerp( transform.localPosition, target, Time.unscaledDeltaTime * 5.0f );
		}

		// Add up the height of icons and set our BG to this size
		for ( int i = 0; i < Icons.Count; i++ )
		{
			Icons[i].CalculateChargeTurn();
		}
		SortIcons();

		TimeLineIcon preview_icon = null;

		float height_sum = 0.0f;
		for ( int i = 0; i < Icons.Count; i++ )
		{
			if ( Icons[i].CurrentState == TimeLineIcon.State.Preview )
			{
				preview_icon = Icons[i];
			}

			// Each icon sits at the summed scaled heights of the icons before it: heights 40, 40
			// at scale 1.2, and 40 put the icons at y 0, 40 and 88.
			Vector3 target = new Vector3( 0, height_sum, 0 );
			RectTransform rt = Icons[i].transform as RectTransform;
			if ( Icons[i].JustCreated )
			{
				rt.anchoredPosition = target;
				Icons[i].JustCreated = false;
			}
			else
			{
				rt.anchoredPosition = Vector3.Lerp( rt.anchoredPosition, target, Time.deltaTime * 10.0f );
			}
			height_sum += rt.rect.height * rt.localScale.y;
		}

		if ( Icons.Count >= 2 )
		{
			// The background spans from the first to the last icon's current y, not including the
			// last icon's own height.
			float dist = Mathf.Abs( Icons[0].transform.localPosition.y - Icons[Icons.Count - 1].transform.localPosition.y );
			BG.sizeDelta = new Vector2( BG.sizeDelta.x, dist );
			BG.gameObject.SetActive( true );
		}
		else
		{
			BG.sizeDelta = new Vector2( BG.sizeDelta.x, 0.0f );
			BG.gameObject.SetActive( false );
		}

		if ( preview_icon != null && preview_icon.PreviewArrowSource != null && PreviewArrow )
		{
			PreviewArrow.gameObject.SetActive( true );

			Vector3 pos = PreviewArrow.transform.position;
			// The arrow lines up with the preview icon and stretches across the distance between
			// it and its source ChooseCard icon.
			pos.y = preview_icon.Icon.transform.position.y;
			PreviewArrow.transform.position = pos;

			float height = Mathf.Abs( preview_icon.transform.localPosition.y - preview_icon.PreviewArrowSource.transform.localPosition.y );
			PreviewArrow.sizeDelta = new Vector2( PreviewArrow.sizeDelta.x, height );
		}
		else
		{
			PreviewArrow.gameObject.SetActive( false );
		}
	}

	public bool IsReadyForAIToPlay()
	{
		// A hidden panel never holds the AI back; otherwise it waits until Delay, set to
		// AIDelayTime (1.5 by default) by OnAIChoseCard, runs out.
		if ( !ShouldShow() ) return true;

		return Delay <= 0.0f;
	}

	public void OnAIChoseCard()
	{
		Delay = AIDelayTime;
	}
}
