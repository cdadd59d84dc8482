/*
 * Keeps a shared, static stack of camera entries, with the base camera at the bottom. Any camera
 * enabled while the stack already has a base waits in a pending list until the end of a
 * LateUpdate. Only the base camera's LateUpdate does the per-frame work: it feeds queued animator
 * floats to its animator, advances each entry's blend alpha and removes entries fully covered by
 * those above. It then blends its own transform toward the stacked overlays and applies idle-only
 * look-at, height adjustment and shake. Camera instances are pooled per prefab name, and pooled
 * ones are deactivated rather than destroyed. Callers queue shake and animator parameters through
 * static setters that keep the strongest request until it is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;

public class GameCamera : MonoBehaviour {

    /* -------- Statics -------- */

    static List<CameraEntry> CameraStack = new List<CameraEntry>(); // bottom to top
    /// <summary>
    /// Entries land here from OnEnable when the stack already has a base. They are appended to
    /// CameraStack at the end of any GameCamera's LateUpdate, or by CreateCamera with keep_active.
    /// </summary>
    static List<CameraEntry> PendingCameraStack = new List<CameraEntry>(); //stops camera being added whilst iterating..

    //camera object prefab name to inactive instances cameras
    static Dictionary<string, HashSet<GameObject>> CameraPool = new Dictionary<string, HashSet<GameObject>>();

    public int CameraShakeLayer = 1;

    /// <summary>
    /// Compared against the full path hash of the base animator's current state on layer 0 to
    /// decide whether the camera is idle.
    /// </summary>
    private int IdleStateID = Animator.StringToHash("Base Layer.Idle");
    /// <summary>
    /// Clip name matched while the animator is transitioning, in which case that clip's blend
    /// weight becomes the idle weight.
    /// </summary>
    private string IdleAnimName = "A_camera_default_pos";
    private const string IdleStateID_string = "Base Layer.Idle";

    /* -------- private -------- */

    private bool TrackTarget = true;

    /// <summary>
    /// Seconds the look point must stay settled before IsReadyForPlayCard returns true;
    /// PreActionStaticTime is the same threshold for IsReadyForAction.
    /// </summary>
    public float PlayCardStaticTime = 0.5f;
    public float PreActionStaticTime = 0.25f;

    /// <summary>
    /// Enemy text heights are mapped to a 0..1 height adjustment between these bounds: for
    /// MinHeight 2 and MaxHeight 4, a top height of 3 gives 0.5.
    /// </summary>
    public float MinHeight = 3f;
    public float MaxHeight = 3f;

    /// <summary>
    /// Offsets reached at full height adjustment. MaxAngleOffset is in radians and is converted to
    /// degrees as a pitch, so -0.2 tilts by about -11.5 degrees.
    /// </summary>
    public float MaxHeightOffset = -1f;
    public float MaxAngleOffset = -0.2f;

    /// <summary>
    /// Sideways move per degree of yaw correction: with 1, a 5 degree turn moves the camera 5 units
    /// along its right axis.
    /// </summary>
    public float AngleToTranslation = 1f;

    public float CamHeightAdjustSpeed = 5f;

    /// <summary>
    /// Fraction of the yaw gap to the look point that is closed per frame at full idle weight.
    /// </summary>
    public float MaxAdjustTowardActivePlayer = 0.2f;

    /// <summary>
    /// Shake amplitudes in degrees, lerped by the current shake strength and scaled per axis by the
    /// X and Y multipliers.
    /// </summary>
    public float ShakeAngleMin = 1f;
    public float ShakeAngleMax = 2f;
    public float ShakeAngleXMul = 0.5f;
    public float ShakeAngleYMul = 1f;

    /// <summary>
    /// Noise phase speed, lerped by shake strength and scaled by 0.01 before it advances the phase.
    /// </summary>
    public float ShakeFreqMin = 1f;
    public float ShakeFreqMax = 1f;

    public int ShakeOctaves = 3;

    public bool AdjustCameraOrientation = true;
    public bool AdjustForHeight = true;

    /// <summary>
    /// Blend times given to this camera's entry when it is enabled; the first camera on an empty
    /// stack always blends in instantly.
    /// </summary>
    public float BlendInTime = 0f;
    public float BlendOutTime = 0f;
    
    /// <summary>
    /// Smoothed 0..1 height adjustment, eased toward its target each frame while the camera is
    /// idle.
    /// </summary>
    [ReadOnly] public float CamHeightAdjust = 0f;
    public bool TrackActions = false;
    
    //idle check for blending freecam adjustments
    private float IdleWeight = 0f;

    /// <summary>
    /// Rotational noise shake; PosShake adds a vertical sine bob on top.
    /// </summary>
    public bool NoiseShake = true;

    public bool PosShake = false;

    public float PosShakeMaxY = 0.3f;
    /// <summary>
    /// Period in seconds of the vertical bob: 0.1 gives ten oscillations per second.
    /// </summary>
    public float PosShakeTime = 0.1f;

    public float TimeToLookAtCharacter;
    /// <summary>
    /// TimeToLookAtNeutral is the tween duration used by StopLooking.
    /// </summary>
    public float TimeToLookAtNeutral;
    public float TimeToLookAtNeutralWhenDragging;

    /// <summary>
    /// Easing for the look-at move; its time axis is rescaled so the last key is reached when
    /// LookInterp hits 1.
    /// </summary>
    public AnimationCurve LookAtCurve;

    /// <summary>
    /// While set and TrackTarget is on, NewLookPos follows this transform every frame.
    /// </summary>
    Transform LookAtTarget = null;
    /// <summary>
    /// The look point eases from OldLookPos to NewLookPos. IdlePos is one unit in front of the base
    /// camera and serves as the neutral target.
    /// </summary>
    Vector3 OldLookPos = new Vector3();
    Vector3 NewLookPos = new Vector3();
    Vector3 IdlePos = new Vector3();

    /// <summary>
    /// Seconds since the look point last moved; LookAt resets it when it starts a move.
    /// </summary>
    float StaticTime = 0f;

    /// <summary>
    /// Performers listed here are reported hidden by IsHidden while this camera is on the stack.
    /// </summary>
    HashSet<Performer> hiddenPerformers = null;

    /// <summary>
    /// Shaker is the noise phase; LookInterp is the 0..1 look-at progress written by the tween.
    /// </summary>
    float Shaker;
    PerlinNoise noise;
    float LookInterp;
    

    public bool IsReadyForPlayCard() {
        return StaticTime > this.PlayCardStaticTime;
    }

    public bool IsReadyForAction() {
        return StaticTime > this.PreActionStaticTime;
    }

    /// <summary>
    /// Maps LookInterp onto the curve's time span, assuming the span starts at 0: if the last key
    /// is at 2 and LookInterp is 0.5, the curve is sampled at 1. The lerp is unclamped, so curve
    /// values above 1 overshoot the target.
    /// </summary>
    Vector3 CurrLookPos {
        get {
            
            float t = this.LookInterp * this.LookAtCurve[this.LookAtCurve.length - 1].time;
            
            float interp = this.LookAtCurve.Evaluate(t);
            
            return UIPop.LerpWithoutClamp( this.OldLookPos, this.NewLookPos, interp );
        }
    }

    /// <summary>
    /// Destroyed by DestroyCamera after the camera is unparented from it, so the camera object
    /// itself survives for reuse.
    /// </summary>
    public GameObject Root { get; set; }

    /// <summary>
    /// Activates and returns an inactive instance from the prefab's pool, which puts it on the
    /// stack through OnEnable. Logs an error and returns null if there is no pool for the name or
    /// every instance is active.
    /// </summary>
    static public GameObject GetCameraFromPool( GameObject prefab )
    {
        if ( CameraPool.ContainsKey( prefab.name ) ) {
            HashSet<GameObject> hash = CameraPool[prefab.name];

            foreach ( GameObject camera_object in hash ) {
                if ( !camera_object.activeSelf ) {
                    camera_object.SetActive(true);
                    return camera_object;
                }
            }
            Debug.LogError("No cameras left in pool of type: " + prefab);
            return null;
        }
        else {
            Debug.LogError("Camera not found in pool: " + prefab);
            return null;
        }
    }

    /// <summary>
    /// Fills a pool only on the first call for a prefab name; later calls do nothing, even with a
    /// larger count. Instantiation registers each instance through OnEnable. Without keep_active
    /// the instances are deactivated at once; with it, the pending entries are moved straight onto
    /// the stack.
    /// </summary>
    static public void CreateCamera( GameObject prefab, int num, bool keep_active = false )
    {
        if ( !CameraPool.ContainsKey( prefab.name ) ) {
            HashSet<GameObject> camera_pool = new HashSet<GameObject>();
            for ( int i = 0; i < num; i++ ) {                
                GameObject camera_object = GameObject.Instantiate( prefab ) as GameObject;
                camera_pool.Add(camera_object);
            }
            CameraPool.Add( prefab.name, camera_pool );

            Debug.Log("Adding Camera to Pool: " + prefab.GetInstanceID() + " " + prefab.name);
            if ( !keep_active ) {
                foreach ( GameObject camera_object in camera_pool ) {
                    DestroyCamera(camera_object);
                }
            }
            else {
                for ( int i = 0; i < PendingCameraStack.Count; i++ ) {                    
                    CameraStack.Add(PendingCameraStack[i]);
                }
                PendingCameraStack.Clear();                
            }
        }
    }

    /// <summary>
    /// Cameras outside any pool are destroyed outright. Pooled ones are only deactivated, and
    /// LateUpdate later drops their stack entries by removing inactive cameras.
    /// </summary>
    static public void DestroyCamera( GameObject cam ) {
        bool found = false;
        GameCamera cam_obj = cam.GetComponent<GameCamera>();
        if ( cam_obj && cam_obj.Root != null ) {
            cam_obj.transform.SetParent(null, true);
            Destroy(cam_obj.Root);
        }
        foreach ( KeyValuePair<string, HashSet<GameObject>> entry in CameraPool ) {
            if ( entry.Value.Contains( cam ) ) {
                found = true;
                cam.SetActive(false);
                break;
            }
        }

        if ( !found ) {
            Debug.LogError("Camera " + cam + " not found in pool - destroying manually - probably bad for perf");
            UnityEngine.Object.Destroy(cam.gameObject);
        }
    }

    /// <summary>
    /// Keeps the strongest request for the frame; the value resets to zero at the end of LateUpdate
    /// while the stack is not empty.
    /// </summary>
    static public void SetCameraShake( float shake ) {
        CameraShake = Mathf.Max( CameraShake, shake );
    }

    static public float GetCameraShake() {
        return CameraShake;
    }

    static float CameraShake = 0f;

    static Dictionary<int,float> CameraFloatParams;

    /// <summary>
    /// Queues an animator float for the base camera. For each hash the value with the larger
    /// magnitude wins, so -0.8 replaces 0.5 but 0.3 does not. The base camera's LateUpdate applies
    /// and clears the queue, and any camera registering in OnEnable discards it.
    /// </summary>
    static public void SetFloatParameter(int name_hash, float f) {
        if ( CameraFloatParams == null ) {
            CameraFloatParams = new Dictionary<int, float>();
        }
        if ( CameraFloatParams.ContainsKey( name_hash ) ) {
            if ( Mathf.Abs(f) > Mathf.Abs(GameCamera.CameraFloatParams[name_hash])) {
                CameraFloatParams[name_hash] = f;
            }
        }
        else {
            CameraFloatParams[name_hash] = f;
        }
    }

    /// <summary>
    /// True while any overlay or pending camera exists beyond the base.
    /// </summary>
    static public bool IsDoingIntro() {
        return CameraStack.Count > 1 || PendingCameraStack.Count > 0;
    }

    static public bool IsActive() {
        if ( CameraStack != null ) {
            return CameraStack.Count > 0 || PendingCameraStack.Count > 0;
        }
        return false;
    }

    /// <summary>
    /// Affects only cameras already on the stack, not pending ones.
    /// </summary>
    static public void SetAdjustForHeight( bool adjust ) {
        foreach ( CameraEntry e in CameraStack ) {
            if ( e.CameraObject ) {
                e.CameraObject.AdjustForHeight = adjust;
            }
        }
    }

    /// <summary>
    /// Request flag consumed at the end of LateUpdate, after pending cameras join the stack, so
    /// overlays enabled this frame are blended out too.
    /// </summary>
    static bool b_BlendOutCustomCameras {
        get; set;
    }

    static public void BlendOutCustomCameras() {
        b_BlendOutCustomCameras = true;
    }

    /// <summary>
    /// Starts a blend-out on every entry above the base. Each then fades at its own blend-out rate
    /// and is deactivated when its alpha reaches zero.
    /// </summary>
    static void DoBlendOutCustomCameras() {
        for ( int i = CameraStack.Count - 1; i >= 1; i-- ) {
            CameraStack[i].BlendOut();
        }
        for ( int i = PendingCameraStack.Count - 1; i >= 1; i-- ) {
            PendingCameraStack[i].BlendOut();
        }
        b_BlendOutCustomCameras = false;
    }

    /// <summary>
    /// Kills every overlay, then empties both lists, base entry included.
    /// </summary>
    static public void DestroyCustomCameras() {
        //first one should be the ones initially created during the game init
        for ( int i = CameraStack.Count - 1; i >= 1; i-- ) {            
            if ( CameraStack[i].CameraObject ) {
                CameraStack[i].CameraObject.Kill();
            }
        }
        for ( int i = PendingCameraStack.Count - 1; i >= 1; i-- ) {
            if ( PendingCameraStack[i].CameraObject ) {
                PendingCameraStack[i].CameraObject.Kill();
            }
        }

        CameraStack.Clear();
        PendingCameraStack.Clear();
    }

    /// <summary>
    /// Walks from the top, so it reports the highest live camera; an empty stack gives the zero
    /// vector.
    /// </summary>
    static public Vector3 GetPosition() {
        //first one should be the ones initially created during the game init, go in order and find the first active and correct one
        for ( int i = CameraStack.Count - 1; i >= 0; i-- ) {
            if ( CameraStack[i].CameraObject) {
                return CameraStack[i].CameraObject.transform.position;
            }
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Same top-down search as GetPosition, falling back to the identity rotation.
    /// </summary>
    static public Quaternion GetRotation() {
        //first one should be the ones initially created during the game init, go in order and find the first active and correct one
        for ( int i = CameraStack.Count - 1; i >= 0; i-- ) {
            if ( CameraStack[i].CameraObject) {
                return CameraStack[i].CameraObject.transform.rotation;
            }
        }
        return Quaternion.identity;
    }

    /// <summary>
    /// Removes this object from its pool and drops the pool key once the set is empty, then removes
    /// this camera's stack entries.
    /// </summary>
    private void OnDestroy() {
        string key = string.Empty;

        foreach (KeyValuePair<string, HashSet<GameObject>> entry in GameCamera.CameraPool) {
            if (entry.Value.Contains(gameObject)) {
                entry.Value.Remove(gameObject);
                key = entry.Key;
            }
        }

        if (key != string.Empty) {
            HashSet<GameObject> hash = GameCamera.CameraPool[key];
            if (hash.Count == 0) {
                GameCamera.CameraPool.Remove(key);
            }
        }

        CleanUp();
    }

    void CleanUp() {
        GameCamera.CameraStack.RemoveAll( x => ( x.CameraObject == this ));
        GameCamera.PendingCameraStack.RemoveAll( x => ( x.CameraObject == this ));
    }

    /// <summary>
    /// A re-enabled base camera returns here, which also leaves any queued float parameters in
    /// place.
    /// </summary>
    void OnEnable() {
        //prevent registering camera with self
        if ( GameCamera.CameraStack.Count > 0 && GameCamera.CameraStack[0].CameraObject == this ) {
            return;
        }

        // Any queued float parameters are discarded whenever a camera registers.
        GameCamera.CameraFloatParams = new Dictionary<int, float>();

        // The first camera becomes the base immediately with alpha 1; later ones wait in the
        // pending list and fade in over BlendInTime.
        bool is_empty = GameCamera.CameraStack.Count == 0;
        float blend_in = is_empty ? 0f : this.BlendInTime;

        if ( GameCamera.CameraStack.Count == 0 ) {
            GameCamera.CameraStack.Add( new CameraEntry(this, blend_in, this.BlendOutTime) );
        }
        else {
            GameCamera.PendingCameraStack.Add( new CameraEntry(this, blend_in, this.BlendOutTime) );
        }

        // Both look points start at the game's centre marker, so the first look-at move eases from
        // there.
        if (Game.Instance) {
            this.OldLookPos = this.NewLookPos = Game.Instance.CentreMarker.position;
        }
        
        // The fixed seed makes the shake pattern repeat identically each time a camera is enabled.
        this.noise = new PerlinNoise(0);
    }

    public void SetPerformersToHide(List<Performer> performers_to_hide) {
        this.hiddenPerformers = new HashSet<Performer>();
        foreach ( Performer p in performers_to_hide ) {
            this.hiddenPerformers.Add(p);
        }
    }

    /// <summary>
    /// A performer counts as hidden if any camera on the stack lists it; pending cameras are not
    /// consulted.
    /// </summary>
    static public bool IsHidden(Performer p) {
        for ( int i = GameCamera.CameraStack.Count -1; i >= 0; i-- ) {
            if ( GameCamera.CameraStack[i].CameraObject && GameCamera.CameraStack[i].CameraObject.hiddenPerformers != null && GameCamera.CameraStack[i].CameraObject.hiddenPerformers.Contains(p) ) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Resets the entry's alpha to 0, or to 1 for an instant blend-in, so the fade restarts. A
    /// non-null owner makes the entry blend out once that combatant is destroyed.
    /// </summary>
    public void SetBlendValues(float blend_in, float blend_out, Combatant owner) {
        foreach ( CameraEntry entry in GameCamera.CameraStack ) {
            if ( entry.CameraObject == this ) {
                entry.SetBlendValues(blend_in, blend_out, owner);
            }
        }
        foreach ( CameraEntry entry in GameCamera.PendingCameraStack ) {
            if ( entry.CameraObject == this ) {
                entry.SetBlendValues(blend_in, blend_out, owner);
            }
        }
    }

    /// <summary>
    /// Marks this camera's entries to fade out; each is deactivated when its alpha reaches zero.
    /// </summary>
    [Inspect]
    public void BlendOut() {
        foreach ( CameraEntry entry in GameCamera.CameraStack ) {
            if ( entry.CameraObject == this ) {
                entry.BlendOut();
            }
        }
		foreach ( CameraEntry entry in GameCamera.PendingCameraStack ) {
            if ( entry.CameraObject == this ) {
                entry.BlendOut();
            }
        }
    }

    [Inspect]
    public void Kill() {
        GameObject cam = this.gameObject;
        GameCamera.DestroyCamera(cam);
    }

    private void Update()
    {
    }
    
    /// <summary>
    /// The main pass runs only on the base camera. The removal, shake reset and pending flush that
    /// follow it run in every GameCamera's LateUpdate.
    /// </summary>
    private void LateUpdate() {
        if ( GameCamera.CameraStack.Count > 0 ) {
            CameraEntry entry = GameCamera.CameraStack[0];
            if ( entry != null && entry.CameraObject == this ) {
                // Applies the strongest queued value for each animator parameter, then clears the
                // queue for the next frame.
                foreach ( KeyValuePair<int,float> hashfloatpair in GameCamera.CameraFloatParams ) {
                    entry.CameraAnimator.SetFloat(hashfloatpair.Key, hashfloatpair.Value);
                }
                GameCamera.CameraFloatParams.Clear();

                if ( this.TrackTarget && LookAtTarget ) {
                    this.NewLookPos = LookAtTarget.position;
                }                

                // StaticTime counts how long the look point has been settled, which is what
                // IsReadyForPlayCard and IsReadyForAction measure.
                if (IsMoving()) {
                    StaticTime = 0f;
                }
                else {
                    StaticTime += Time.deltaTime;
                }
                
                // Advances every entry's alpha before it is used below, and deactivates cameras
                // whose alpha has reached zero.
                foreach ( CameraEntry cam in GameCamera.CameraStack) {
                    cam.Update();
                }

                //IdleWeight dampening
                float dampen = 1f;

                // Accumulates alpha from the top down; once the sum reaches 1, every overlay below
                // that point is fully covered and is zeroed and destroyed. For base, A 1, B 0.4, C
                // 0.7: C and B sum to 1.1, so A is removed.
                if (GameCamera.CameraStack.Count > 1 && entry.CameraObject) {
                    float alpha = 0f;
                    int next_index = 0;
                    for ( int i = GameCamera.CameraStack.Count - 1; i >= 0; i-- ) {
                        if ( alpha >= 1f ) {
                            next_index = i;
                            break;
                        }
                        alpha += GameCamera.CameraStack[i].Alpha;
                    }

                    for ( int i = next_index; i > 0; i-- ) {
                        GameCamera.CameraStack[i].Alpha = 0f;
                        if ( GameCamera.CameraStack[i].CameraObject ) {
                            DestroyCamera(GameCamera.CameraStack[i].CameraObject.gameObject);
                        }
                    }

                    // Starts from the lowest overlay and lerps toward each higher one by its
                    // smoothed alpha, so higher entries dominate.
                    Vector3 pos_result = Vector3.zero;
                    Quaternion rot_result = Quaternion.identity;
                    GameCamera.CameraStack[1].GetTransform( out pos_result, out rot_result );

                    float total_alpha = GameCamera.CameraStack[1].Alpha;

                    for ( int i = 2; i < GameCamera.CameraStack.Count; i++ ) {
                        Vector3 pos = Vector3.zero;
                        Quaternion rot = Quaternion.identity;

                        GameCamera.CameraStack[i].GetTransform(out pos, out rot);

                        float cur_alpha = GameCamera.CameraStack[i].Alpha;
                        
                        pos_result = Vector3.Lerp( pos_result, pos, Mathf.SmoothStep(0f, 1f, cur_alpha) );
                        rot_result = Quaternion.Slerp( rot_result, rot, Mathf.SmoothStep(0f, 1f, cur_alpha) );

                        total_alpha += cur_alpha;
                    }

                    // The summed overlay weight decides how far the base is pulled toward the
                    // blended pose, and dampen fades the idle adjustments by the remainder. One
                    // overlay at alpha 0.5 moves the base halfway and leaves dampen at 0.5.
                    total_alpha = Mathf.Clamp01(total_alpha);

                    dampen = 1f - total_alpha;

                    //First one is the fully overriden camera
                    entry.CameraObject.transform.position = Vector3.Lerp( entry.CameraObject.transform.position, pos_result, Mathf.SmoothStep(0f, 1f, total_alpha) );
                    entry.CameraObject.transform.rotation = Quaternion.Slerp( entry.CameraObject.transform.rotation, rot_result, Mathf.SmoothStep(0f, 1f, total_alpha) );
                }

                if ( Game.Instance ) {
                    Transform t = entry.CameraObject.transform;

                    // Neutral target used when LookAt is given no transform.
                    IdlePos = t.position + t.forward;
                    // Uses last frame's idle weight, so adjustments start one frame after the
                    // weight first becomes non-zero.
                    bool does_adjust_cam = true;

                    //check how idle this is
                    if ( this.IdleWeight == 0f ) {
                        does_adjust_cam = false;
                    }
                    
                    // During a transition, the idle clip's blend weight is the idle weight;
                    // otherwise it is 1 in the idle state and 0 elsewhere. Scaling by dampen then
                    // removes it as overlays take over.
                    if ( CameraStack[0].CameraAnimator.IsInTransition(0) ) {
                        AnimatorClipInfo[] info_arr = entry.CameraAnimator.GetCurrentAnimatorClipInfo(0);
                        AnimatorClipInfo[] info_arr_nxt = entry.CameraAnimator.GetNextAnimatorClipInfo(0);
                        
                        if ( info_arr[0].clip && info_arr[0].clip.name == IdleAnimName ) {
                            IdleWeight = info_arr[0].weight;
                        }
                        else if ( info_arr_nxt[0].clip && info_arr_nxt[0].clip.name == IdleAnimName ) {
                            IdleWeight = info_arr_nxt[0].weight;
                        }
                        else {
                            IdleWeight = 0f;
                        }
                    }
                    else {

                        if ( CameraStack[0].CameraAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash == IdleStateID ) {
                            IdleWeight = 1f;
                        }
                        else {
                            IdleWeight = 0f;
                        }
                    }

                    IdleWeight *= dampen;

                    if (IdleWeight == 0f) {
                        does_adjust_cam = false;
                    }

                    if ( does_adjust_cam ) {

                        if ( AdjustCameraOrientation ) {

                            // Turns the yaw part of the way toward the look point, then slides
                            // sideways by the signed yaw change so the turn reads as a move.
                            float oldrot = t.rotation.eulerAngles.y;

                            Vector3 look_dir = CurrLookPos - t.position;
                            Quaternion to_look_rot = Quaternion.LookRotation(look_dir);

                            Vector3 cur_rot = t.rotation.eulerAngles;
                            Vector3 look_rot = to_look_rot.eulerAngles;

                            cur_rot.y = Mathf.LerpAngle(cur_rot.y, look_rot.y, this.MaxAdjustTowardActivePlayer * this.IdleWeight);
                            t.rotation = Quaternion.Euler(cur_rot);

                            //look for corresp translation
                            float newrot = t.rotation.eulerAngles.y;
                            float dif = Mathf.DeltaAngle(oldrot, newrot);

                            t.position += t.right * dif * this.AngleToTranslation;

                        }

                        float max_height = 0f;

                        // Tallest text attachment among active, non-disappearing enemies; with no
                        // such enemy the height stays 0.
                        foreach ( Combatant c in Game.Instance.GetEnemies(0) ) {
                            if ( c.Performer  && c.Performer.gameObject.activeSelf && !c.Performer.Disappearing ) {
                                Transform attach_text = c.Performer.GetAttachment(AttachmentPoint.TextRoot);
                                if ( attach_text ) {
                                    max_height = Mathf.Max(max_height, attach_text.position.y);
                                }
                            }
                        }

                        float target_adjust = Mathf.Clamp01( (max_height - this.MinHeight) / (this.MaxHeight - this.MinHeight) );

                        if ( !this.AdjustForHeight) {
                            target_adjust = 0f;
                        }

                        // Eases toward the target at CamHeightAdjustSpeed per second, so changes
                        // in enemy height do not make the camera jump.
                        this.CamHeightAdjust = Mathf.Lerp(this.CamHeightAdjust, target_adjust, Time.deltaTime * this.CamHeightAdjustSpeed);

                        Vector3 pos = t.position;

                        pos.y += Mathf.Lerp(0f, this.MaxHeightOffset, this.CamHeightAdjust * dampen);

                        t.position = pos;

                        float x_rot = Mathf.Lerp(0f, this.MaxAngleOffset, this.CamHeightAdjust * dampen);

                        // Multiplied on the right, so the pitch turns about the camera's own x
                        // axis.
                        t.rotation *= Quaternion.Euler(x_rot * Mathf.Rad2Deg, 0f, 0f);
                    }

                }

		        // Shake uses this frame's strongest requested value.
		        if ( GameCamera.CameraShake > 0.0001f ) {
			        if (this.NoiseShake) {				
				        float freq = Mathf.Lerp( (float)ShakeFreqMin, (float)ShakeFreqMax, GameCamera.CameraShake );
				        freq *= 0.01f;
				        float angle = Mathf.Lerp((float)ShakeAngleMin, (float)ShakeAngleMax, GameCamera.CameraShake );
				        // The angle is converted to radians here and back to degrees when the
				        // rotation is built.
				        angle /= Mathf.Rad2Deg;

				        int num_octaves = (int)Mathf.Ceil(Mathf.Lerp(0f,(float)ShakeOctaves,GameCamera.CameraShake));
				        num_octaves = ShakeOctaves;
	
				        // The phase advances with time so the noise drifts; the second sample is
				        // offset by 10.2345 so the x and y shakes differ.
				        Shaker += freq*Time.deltaTime;

				        float xr = this.noise.FractalNoise1D(Shaker,num_octaves,1f,GameCamera.CameraShake*angle*ShakeAngleXMul);
                        float yr = this.noise.FractalNoise1D(Shaker+10.2345f,num_octaves,1f,GameCamera.CameraShake*angle*ShakeAngleYMul);
                        Quaternion r = Quaternion.Euler(xr*Mathf.Rad2Deg,yr*Mathf.Rad2Deg,0f);

				        // Applied after the idle adjustments, in local space.
				        entry.CameraObject.transform.rotation *= r;
			        }
			        if ( this.PosShake ) {
				        // Vertical bob with a period of PosShakeTime and an amplitude of
				        // CameraShake times PosShakeMaxY.
				        float s = Mathf.Sin( Time.time*Mathf.PI*2f/this.PosShakeTime);                
                        entry.CameraObject.transform.position += new Vector3(0f, GameCamera.CameraShake*this.PosShakeMaxY*s, 0f);
			        }
		        }
            }

            // Drops entries whose camera was destroyed and has faded out, and entries whose camera
            // was deactivated.
            GameCamera.CameraStack.RemoveAll( x => ( x.IsReadyToDelete() || !x.CameraObject.gameObject.activeSelf ));
            PendingCameraStack.RemoveAll(x => (!x.CameraObject.gameObject.activeSelf));

            // Shake requests last a single frame.
            GameCamera.CameraShake = 0f;
        }

        //add any pending
        for ( int i = 0; i < PendingCameraStack.Count; i++ ) {            
            // Pending cameras join the stack only here, after the loops above, so an OnEnable
            // during the pass cannot change the list being iterated.
            CameraStack.Add(PendingCameraStack[i]);            
        }
        PendingCameraStack.Clear();

        if ( b_BlendOutCustomCameras ) {
            DoBlendOutCustomCameras();
        }
    }

	/// <summary>
	/// Eases back toward IdlePos over TimeToLookAtNeutral.
	/// </summary>
	public void StopLooking() {
        this.LookAt((Transform)null, this.TimeToLookAtNeutral);
	}

	/// <summary>
	/// Targets the performer's projectile-target attachment.
	/// </summary>
	public void LookAt(Performer p, float time) {

        this.LookAt(p.GetAttachment(AttachmentPoint.ProjectileTarget), time);
		
	}

    /// <summary>
    /// Starts the new move from the currently interpolated point, so retargeting mid-move does not
    /// jump. LookInterp is set just above 0 so IsMoving is true before the tween's first update.
    /// Any running tween named CameraMove is stopped so that only one tween drives the move.
    /// </summary>
    public void LookAt(Transform t, float time) {

        this.LookAtTarget = t;
        Vector3 target_pos = this.IdlePos;

        if ( LookAtTarget != null ) {
            target_pos = this.LookAtTarget.position;
        }
        this.OldLookPos = this.CurrLookPos;
        this.NewLookPos = target_pos;
        LookInterp = 0.0001f;
        StaticTime = 0f;

        //kill any previously going ones
        iTween.StopByName(this.gameObject, "CameraMove");

        iTween.ValueTo( this.gameObject, iTween.Hash( "name", "CameraMove", "from", 0f, "to", 1f, "time", time, "onupdatetarget", this.gameObject, "onupdate", "UpdateLookInterp" ) );
	}

    /// <summary>
    /// True strictly between 0 and 1, so the camera counts as settled before any look-at and after
    /// a finished one.
    /// </summary>
    public bool IsMoving() {
        return LookInterp > 0f && LookInterp < 1f;
    }

    //tweening function (don't rename unless you update the caller)
    void UpdateLookInterp( float f ) {
        // Called by iTween by name on each tween update with a value from 0 to 1.
        LookInterp = f;
    }

    /// <summary>
    /// Holds one camera's blend state: Alpha rises toward 1 while blending in and falls to 0 while
    /// blending out. A destroyed camera keeps contributing its last transform until it has faded.
    /// </summary>
    private class CameraEntry {
        
        public GameCamera CameraObject;
        public Animator CameraAnimator;

        Vector3 LastPosition;
        Quaternion LastOrientation;

        float BlendInTime;
        float BlendOutTime;
        public float Alpha;

        bool WantsToBlendOut;

        bool hasOwner;
        Combatant owner;

        public CameraEntry( GameCamera ob, float blend_in, float blend_out ) {
            CameraObject = ob;
            CameraAnimator = ob.GetComponent<Animator>();

            BlendInTime = blend_in;
            BlendOutTime = blend_out;

            // A zero blend-in time starts the entry fully visible.
            if ( blend_in == 0f ) {
                Alpha = 1f;
            }
            else {
                Alpha = 0f;
            }
            WantsToBlendOut = false;

            this.hasOwner = false;
            this.owner = null;
        }

        public void SetBlendValues(float blend_in, float blend_out, Combatant o) {
            if (blend_in == 0f) {
                Alpha = 1f;
            }
            else {
                Alpha = 0f;
            }
            BlendInTime = blend_in;
            BlendOutTime = blend_out;

            if ( o ) {
                this.hasOwner = true;
                this.owner = o;
            }
        }

        /// <summary>
        /// Records the live transform, then blends out if the owner is gone or the camera is
        /// destroyed, and otherwise blends in. Reaching alpha 0 with a live camera deactivates or
        /// destroys it.
        /// </summary>
        public void Update() {
            //track last position
            if ( this.IsCameraAlive() ) {
                LastPosition = CameraObject.transform.position;
                LastOrientation = CameraObject.transform.rotation;
            }

            if ( this.hasOwner && this.owner == null ) {
                this.BlendOut();
            }

            if ( WantsToBlendOut || !this.IsCameraAlive() ) {
                DoBlendOut();
            }
            else {
                DoBlendIn();
            }

            //destroy camera when hidden            
            if ( Alpha == 0f && !!CameraObject ) {
                DestroyCamera(CameraObject.gameObject);                
            }
        }
        public void BlendOut() {
            WantsToBlendOut = true;
        }

        void DoBlendOut() {            
            if (BlendOutTime <= 0f) {
                Alpha = 0f;
            }
            else {
                // Linear fade: with BlendOutTime 0.5, each second removes 2 from alpha, so it
                // reaches 0 after half a second.
                Alpha -= Time.deltaTime/BlendOutTime;
                Alpha = Mathf.Clamp01(Alpha);
            }
        }

        void DoBlendIn() {
            if (BlendInTime <= 0f) {
                Alpha = 1f;
            }
            else {
                Alpha += Time.deltaTime/BlendInTime;
                Alpha = Mathf.Clamp01(Alpha);
            }
        }

        public bool IsCameraAlive() {
            return CameraObject != null;
        }

        /// <summary>
        /// Only entries whose camera object is gone wait here for alpha 0; live cameras leave the
        /// stack by being deactivated.
        /// </summary>
        public bool IsReadyToDelete() {
            return !IsCameraAlive() && Alpha <= 0f;
        }

        /// <summary>
        /// Falls back to the last recorded transform once the camera object is destroyed.
        /// </summary>
        public void GetTransform( out Vector3 pos, out Quaternion orientation ) {
            if ( CameraObject ) {
                pos = CameraObject.transform.position;
                orientation = CameraObject.transform.rotation;
            }
            else {
                pos = LastPosition;
                orientation = LastOrientation;
            }
        }

    }
}
