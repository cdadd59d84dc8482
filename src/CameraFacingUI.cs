/*
 * Copies the main camera's rotation every frame, when one exists, so the object faces it.
 */
using UnityEngine;

public class CameraFacingUI : MonoBehaviour
{
    void Start()                        { }

    void Update()
    {
        if (Camera.main)
            transform.rotation = Camera.main.transform.rotation;
    }
}
