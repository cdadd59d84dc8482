/*
 * Shows a challenge's own UI prefab under the ui root and shows or hides that root through an
 * activation rule. Assigning ActiveChallenge rebuilds the children only when the id changes, and
 * assigning null clears them. Update and state-machine changes re-evaluate the rule.
 */
using UnityEngine;

public class ChallengesUI : Singleton<ChallengesUI>
{
    public GameObject ui;

    private ActivationController activation = new ActivationController();

    Challenge activeChallenge;
    public Challenge ActiveChallenge
    {
        set
        {
            if (value == null)
            {
                foreach (Transform t in this.ui.transform)
                {
                    GameObject.Destroy(t.gameObject);
                }
            }
            else
            {
                // Reassigning a challenge with the same id keeps the existing UI instance instead
                // of rebuilding it.
                if (this.activeChallenge == null || value.Id != this.activeChallenge.Id)
                {
                    foreach (Transform t in this.ui.transform)
                    {
                        GameObject.Destroy(t.gameObject);
                    }

                    if (value.uiPrefab != null)
                    {
                        GameObject go = GameObject.Instantiate(value.uiPrefab);
                        go.transform.SetParent(this.ui.transform, false);
                    }
                }
            }
            this.activeChallenge = value;
        }
    }

    void Start()
    {
        activation.Add(ui, () =>
        {
            // The ui root is shown only while the dungeons state machine is active on a challenge
            // dungeon sequence and hero management is closed.
            return FrontEnd.Instance.dungeons.CurrentState != "Inactive" &&
            FrontEnd.Instance.DungeonSequence != null &&
            FrontEnd.Instance.DungeonSequence.IsChallengeDungeonSequence &&
            !HeroManagementUI.Instance.IsOpen();
        },true);
    }

    void Update()
    {
        this.activation.Update();
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        this.activation.Update();
    }
}
