using System;

/// <summary>
/// A camera a performer blends in for an action: prefab, placement, team hidden, animation and
/// blend times.
/// </summary>
[Serializable]
public class CustomCameraBundle
{
	public enum EAttachTo
	{
		Battle,
		Character,
		AllyTeam,
		EnemyTeam
	}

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
