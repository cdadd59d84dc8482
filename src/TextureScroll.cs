/*
 * Scrolls the main texture of this renderer's materials along one axis, either on all materials or
 * only on the listed slots. The offset comes from total elapsed time rather than being added up
 * each frame, so it depends only on Time.time and scrollSpeed.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;


public class TextureScroll : MonoBehaviour {

    [SerializeField] private float    scrollSpeed = 0.5f;
    [SerializeField] private bool     specificMaterials;
    [SerializeField] private bool     vertical;
    [SerializeField] [Inspect("AffectSpecificMaterials")] private List<int>  materialsToAffect;
    private Renderer    myRenderer;

    /// <summary>
    /// Shows materialsToAffect in the inspector only when specificMaterials is set.
    /// </summary>
    private bool AffectSpecificMaterials()
    {
        return specificMaterials;
    }
    // Use this for initialization
    void Awake()
    {
        myRenderer = GetComponent<Renderer>();
    }

    // Update is called once per frame
    void Update() 
    {
        // With scrollSpeed 0.5 at Time.time 4, the offset is 2 along the chosen axis.
        Vector2 offset = vertical ? new Vector2(0, Time.time * scrollSpeed) : new Vector2(Time.time * scrollSpeed, 0);

        if (myRenderer)
        {
            if (specificMaterials)
            {
                for(int i = 0; i < myRenderer.materials.Length; ++i)
                {
                    if (materialsToAffect.Contains(i))
                    {
                        myRenderer.materials[i].SetTextureOffset("_MainTex", offset);
                    }
                }
            }
            else
            {
                for (int i = 0; i < myRenderer.materials.Length; ++i)
                {
                    myRenderer.materials[i].SetTextureOffset("_MainTex", offset);
                }
            }
        }
    }
}
