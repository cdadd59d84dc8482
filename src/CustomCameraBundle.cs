using System;

/// <summary>
/// A camera a performer blends in for an action: prefab, placement, team hidden, animation and
/// blend times.
/// </summary>
[Serializable]
public class CustomCameraBundle
{
	/// <summary>
	/// What the camera is placed against: the whole battle, the performing character or one team.
	/// </summary>
	public enum EAttachTo
	{
		Battle,
		Character,
		AllyTeam,
		EnemyTeam
	}

	/// <summary>
	/// The team hidden during the camera's shot, seen from the performer's side.
	/// </summary>
	public enum ETeam
	{
		Ally,
		Enemy
	}

	public GameCamera CameraPrefab;
	public EAttachTo AttachTo;
	public bool HideTeam;
	public ETeam TeamToHide;
	public int AnimSelector;
	public string AnimState;
	public float BlendIn;
	public float BlendOut;
}
