// Stand-in for the GlobalFog image effect (package not available here): the fog settings a camera carries.
using UnityEngine;

public class GlobalFog : MonoBehaviour
{
    public FogMode fogMode = FogMode.Linear;
    public float startDistance = 200f;
    public float globalDensity = 1f;
    public float heightScale = 100f;
    public float height = 0f;
    public Color globalFogColor = Color.grey;
}
