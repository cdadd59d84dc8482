/*
 * Offers a static SetDirty hook that takes an Fsm and does nothing.
 */
namespace HutongGames.PlayMaker
{
    public class UpdateHelper
    {
        public static void SetDirty(Fsm fsm)
        {
        }
    }
}
