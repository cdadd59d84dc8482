using System;

/// <summary>
/// Scales the depth of one performer bone each frame, undoing a character scale on that axis.
/// </summary>
[Serializable]
public class ScaleAdjuster
{
	public AttachmentPoint Bone;
	public float AdjustmentScale = 1.0f;
}
