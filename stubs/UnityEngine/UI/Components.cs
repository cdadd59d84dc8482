// Stand-in for UnityEngine.UI's marker components (engine not available here): Outline, RectMask2D and GraphicRaycaster
// only change how the screen is drawn or hit, which nothing here does; they exist so code can find and toggle them.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Outline : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }
}
