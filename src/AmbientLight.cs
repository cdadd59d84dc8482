/*
 * Copies an ambient colour and intensity into the global RenderSettings every frame, in edit mode
 * as well as play mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class AmbientLight : MonoBehaviour
{
    public Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1);
    public float ambientIntensity = 1;

    void Awake()
    {

        
    }

    /// <summary>
    /// Seeds the fields from the scene's current values, so adding the component changes nothing at
    /// first.
    /// </summary>
    void Reset()
    {
        ambientLight = RenderSettings.ambientLight;
        ambientIntensity = RenderSettings.ambientIntensity;
    }

    // Update is called once per frame
    void Update ()
    {
        RenderSettings.ambientLight = ambientLight;
        RenderSettings.ambientIntensity = ambientIntensity;
    }

    void OnDisable()
    {

    }
}
