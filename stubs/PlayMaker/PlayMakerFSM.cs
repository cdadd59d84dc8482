// Stand-in for PlayMaker's PlayMakerFSM component (package not available here): a component holding one Fsm's data,
// which it runs while enabled (StateMachine disables it and steps the states itself).
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    [SerializeField]
    private Fsm fsm = new Fsm();

    public Fsm Fsm
    {
        get
        {
            if (fsm == null)
            {
                fsm = new Fsm();
            }
            fsm.Owner = this;
            return fsm;
        }
        set
        {
            fsm = value;
        }
    }

    void Start()
    {
        Fsm.Start();
    }

    void Update()
    {
        Fsm.Update();
    }
}
