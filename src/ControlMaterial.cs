/*
 * Each frame copies the animator's "Muscles" float into the mesh material's "_Blend" value and its
 * first blend shape.
 */
using UnityEngine;

//Changes material and blend shapes

public class ControlMaterial : MonoBehaviour
{
    public Animator animator;
    public SkinnedMeshRenderer mesh;

    int blendParamHash = Animator.StringToHash("Muscles");

    void Start()
    {
    }

    void Update()
    {
        if (animator && mesh)
        {
            float blend = animator.GetFloat(blendParamHash);
            mesh.material.SetFloat("_Blend", blend);
            // Blend shape weights run 0 to 100, so a parameter of 0.5 gives weight 50.
            mesh.SetBlendShapeWeight(0, blend * 100);
        }
    }
}
