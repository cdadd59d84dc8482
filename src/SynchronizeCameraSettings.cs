/*
 * Mirrors a source camera's clear flags, background colour and fog settings onto the camera on
 * this object in every LateUpdate. Assigning SynchronizeWith caches the source's fog components
 * and copies at once, while Awake caches this object's own Camera and fog components.
 */
using UnityEngine;

public class SynchronizeCameraSettings : MonoBehaviour
{
    Camera sourceCamera = null;
    Camera destCamera = null;
    
    FastFog sourceFastFog;
    FastFog destFastFog;
    
    GlobalFog sourceFog;
    GlobalFog destFog;

    /// <summary>
    /// Must not be null, because the fog lookups run on the value directly.
    /// </summary>
    public Camera SynchronizeWith {
        set {
            this.sourceCamera = value;
            this.sourceFastFog = this.sourceCamera.GetComponent<FastFog>();
            this.sourceFog = this.sourceCamera.GetComponent<GlobalFog>();
            
            //no need to wait for update manager
            this.LateUpdate();
        }
    }

    void Awake()
    {
        destCamera = this.GetComponent<Camera>();
        destFastFog = this.GetComponent<FastFog>();
        destFog = this.GetComponent<GlobalFog>();
    }

    // Update is called once per frame
    void LateUpdate()
    {
        // Does nothing until a source is set and this object has a Camera. Fog values are copied
        // only where both sides have the component.
        if ( sourceCamera && destCamera ) {
            destCamera.clearFlags = sourceCamera.clearFlags;
            destCamera.backgroundColor = sourceCamera.backgroundColor;
            
            if ( destFastFog && sourceFastFog ) {
                CopyFogValues(sourceFastFog, destFastFog);
            }
            
            if ( destFog && sourceFog ) {
                CopyFogValues(sourceFog, destFog);
            }
            
            // The destination uses GlobalFog only when both cameras have it and the source's is
            // enabled. Otherwise it falls back to FastFog, whatever the state of the source's
            // FastFog.
            if ( destFog && sourceFog && sourceFog.enabled) {
                if ( destFog ) {
                    destFog.enabled = true;
                }
                if ( destFastFog ) {
                    destFastFog.enabled = false;
                }
            }
            else {
                if ( destFog ) {
                    destFog.enabled = false;
                }
                if ( destFastFog ) {
                    destFastFog.enabled = true;
                }
            }
        }
    }
    
    public static void CopyFogValues( GlobalFog source, GlobalFog dest ) {    
        dest.fogMode = source.fogMode;
        dest.startDistance = source.startDistance;
        dest.globalDensity = source.globalDensity;
        dest.heightScale = source.heightScale;
        dest.height = source.height;
        dest.globalFogColor = source.globalFogColor;
    }
    
    public static void CopyFogValues( FastFog source, FastFog dest ) {
        dest.startDist = source.startDist;
        dest.endDist = source.endDist;
        dest.fogColor = source.fogColor;
        dest.backgroundColor = source.backgroundColor;
    }
}
