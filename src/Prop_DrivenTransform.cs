using UnityEngine;
using AdvancedInspector;

// The script must derive from MonoBehavior so its data can be serialized
[AdvancedInspector]
public class Prop_DrivenTransform : MonoBehaviour, IDataChanged 
{
  [Inspect (), ReadOnly (), SerializeField (), Group ("Begin")]
  private Vector3 BeginPosition;
  
  [Inspect (), ReadOnly (), SerializeField (), Group ("Begin")]
  private Vector3 BeginScale;
  

  [Inspect (), ReadOnly (), SerializeField (), Group ("End")]
  private Vector3 EndPosition;


  [Inspect (), ReadOnly (), SerializeField (), Group ("End")]
  private Vector3 EndScale;


  // This field must be organized in the Begin group
  [Inspect (), ReadOnly (), SerializeField (), Group ("Begin")]
  public Quaternion BeginRotation = Quaternion.identity;


  // This field must be organized in the End group
  [Inspect (), ReadOnly (), SerializeField (), Group ("End")]
  public Quaternion EndRotation = Quaternion.identity;


  [Inspect (Priority = 2), RangeValue (0f, 1f)]
  public float Value;

  public event GenericEventHandler OnDataChanged;
  
  
  [Inspect (), Group ("Begin", Priority = 0, Expandable = false)]
  private void SetBegin ()
  {
      // When this button is clicked, set the objects position and scale as the
      // beginning of the desired range
      BeginScale = gameObject.transform.localScale;
      // Position and rotation are captured from local space, matching the local-space properties
      // that UpdateTransform writes back.
      BeginPosition = gameObject.transform.localPosition;
      BeginRotation = gameObject.transform.localRotation;
  }

  [Inspect (), Group ("End", Priority = 1, Expandable = false)]
  private void SetEnd ()
  {
      // When this button is clicked, set the objects position and scale as the
      // ending of the desired range
      EndScale = gameObject.transform.localScale;
      EndPosition = gameObject.transform.localPosition;
      EndRotation = gameObject.transform.localRotation;
  }
  
  /// <summary>
  /// Value starts at 0 at runtime, so the object begins at the Begin pose whatever the inspector
  /// held.
  /// </summary>
  void Start ()
  {
     Value = 0;
  }
  
  /// <summary>
  /// The transform is reapplied every frame, so any other script moving this object is overwritten
  /// while this component is enabled.
  /// </summary>
  void Update ()
  {
      UpdateTransform();   
  }

  /// <summary>
  /// Called by the inspector when a field changes, so dragging the slider updates the object
  /// outside play mode too.
  /// </summary>
  public void DataChanged ()
  {
      UpdateTransform();
  }
  

  private void UpdateTransform ()
  {
      // Update the object position, scale and rotation based on the value
      // of the Value float

      gameObject.transform.localScale = Vector3.Lerp( BeginScale, EndScale, Value );
      gameObject.transform.localPosition = Vector3.Lerp( BeginPosition, EndPosition, Value );

      // At both ends the stored rotation is assigned exactly, so a value clamped to 0 or 1 lands
      // on the recorded pose rather than a Slerp result.
      if ( Value <= 0 )
          gameObject.transform.localRotation = BeginRotation;
      else if ( Value >= 1 )
          gameObject.transform.localRotation = EndRotation;
      else
          gameObject.transform.localRotation = Quaternion.Slerp( BeginRotation, EndRotation, Value );
  }
}
