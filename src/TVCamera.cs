/*
 * Runs a second camera that copies the main game camera and is shown on a set of screen renderers.
 * Enabling swaps each screen's material for tvMaterial and remembers the old one by index;
 * disabling puts the old ones back. Each frame, LateUpdate copies the main camera's position,
 * rotation and field of view. The static Release frees the render texture of the most recently
 * awoken instance.
 */
using UnityEngine;
using System.Collections.Generic;


public class TVCamera : MonoBehaviour
{
    public List<Renderer> screens;
    public Material tvMaterial;

    List<Material> originalMaterials;

    Camera gameCam;
    Camera tvCam;

    static TVCamera instance = null;

    public void Awake()
    {
        instance = this;
        tvCam = GetComponent<Camera>();
    }

    public void OnEnable()
    {
        originalMaterials = new List<Material>();
        for (int i = 0; i < screens.Count; ++i)
        {
            originalMaterials.Add(screens[i].material);
            screens[i].material = tvMaterial;
        }
    }

    /// <summary>
    /// Restores by index, so the screens list must not change while enabled. Screens that have been
    /// destroyed are skipped.
    /// </summary>
    public void OnDisable()
    {
        for (int i = 0; i < screens.Count; ++i)
        {
            if (screens[i])
            {
                screens[i].material = originalMaterials[i];
            }
            
        }
    }

    public static void Release()
    {
        if (instance != null)
        {
            if (instance.tvCam && instance.tvCam.targetTexture)
            {
                instance.tvCam.targetTexture.Release();
                instance.tvCam.targetTexture = null;
            }
            instance = null;
        }
    }

    public void LateUpdate()
    {
        // While no main camera is known, one is looked up each frame. When one is found, a
        // SynchronizeCameraSettings pointed at it is added.
        if (gameCam == null && Game.Instance)
        {
            gameCam = Game.Instance.MainCamera;
            if (gameCam)
            {
                SynchronizeCameraSettings s = gameObject.AddComponent<SynchronizeCameraSettings>();
                s.SynchronizeWith = gameCam;
            }
        }

        if (gameCam)
        {
            transform.position = gameCam.transform.position;
            transform.rotation = gameCam.transform.rotation;

            if (tvCam)
            {
                tvCam.fieldOfView = gameCam.fieldOfView;
            }
        }
    }
}
