// Stand-in for the MobileBloom image effect (package not available here): a component that is switched on or off.
using UnityEngine;

public class MobileBloom : MonoBehaviour
{
}
