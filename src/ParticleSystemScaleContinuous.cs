using UnityEngine;
						
// mark this as a script that'll scale a particle system
[ExecuteInEditMode]
public class ParticleSystemScaleContinuous : MonoBehaviour
{
}
