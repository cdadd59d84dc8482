/*
 * Completes once the session reports a Kongregate login: Update polls the session flag each frame,
 * adds one progress unit, and passes any overflow to a Quest on the same object. Go closes the
 * quest UI and opens the Kongregate window.
 */
using UnityEngine;

public class ObjectiveKongregateLogin : ObjectiveBase
{
    //---------------------------------------------------------
    public ObjectiveKongregateLogin()
    {
    }

    //---------------------------------------------------------
    public override string Description
    {
        get {
            return ("OBJECTIVE_KONGREGATE_LOGIN").Localise();
        }
    }

    //--------------------------------------------------------
    // monobehaviour overrides
    //--------------------------------------------------------
    private void Update()
    {
        // Returning early once Complete stops any further AddProgress calls on later frames.
        if (Complete)
        {
            return;
            //we are already complete so we don't need to check anything
        }

        if(Session.ShouldCompleteKongregateLoginObjective)
        {
            int overflow = AddProgress(1);

            // AddProgress returns the overflow; the Quest is told only when that value is
            // positive.
            if (overflow > 0)
            {
                Quest quest = GetComponent<Quest>();

                if (quest != null)
                {
                    quest.OnObjectiveProgress(this, overflow);
                }
            }
        }
    }

    //---------------------------------------------------------
    public override void Go() {
        QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        
        var API = KongregateAPI.GetAPI();
        API.Mobile.OpenKongregateWindow();
    }
}
