/*
 * Shows a class picker while the StateMachine on the same object is in its "Active" state.
 * Entering that state fills a list with one button per archetype of the current player. Clicking a
 * button sets the player's class and sends "Deactivate". Entering "Inactive" destroys the buttons.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChooseClassWindow : MonoBehaviour {
    public GameObject ui;
    public GameObject list;
    public GameObject heroPrefab;

    ActivationController activation = new ActivationController(); 

	void Awake() {
        // Registers the ui object with a condition that is true only while the state machine
        // reports "Active". Update and each state change re-evaluate it.
        activation.Add(ui, () => {
            StateMachine fsm = GetComponent<StateMachine>();
            return fsm.CurrentState == "Active";
        });
    }

    void Update() {
        activation.Update();
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change) {
        activation.Update();
        if (change.To == "Active") {
            foreach (Archetype type in Singleton<Session>.Instance.Player.Archetypes) {
                // Each listener captures its own copy, so every button sets the class of its own
                // archetype.
                Archetype copy = type;
                GameObject obj = GameObject.Instantiate(heroPrefab);
                obj.transform.SetParent(list.transform, false);

                Button button = obj.GetComponent<Button>();
                button.onClick.AddListener(() => {
                    SetClass(copy.archetypeClass);
                }); 

                Image image = obj.GetComponent<Image>();
                image.sprite = copy.archetypeIcon;
            }
        }
        else if (change.To == "Inactive") {
            // Clears the list on "Inactive" so the next activation rebuilds it from the player's
            // current archetypes without leaving duplicates.
            foreach(Transform t in list.transform) {
                GameObject.Destroy(t.gameObject);
            }
        }
    }

    /// <summary>
    /// Assigns the class only when it differs from the current one. It always sends "Deactivate",
    /// even when the same class is chosen again.
    /// </summary>
    public void SetClass(Archetype.Class archetypeClass) {
        Debug.Log(archetypeClass);
        if (Singleton<Session>.Instance.Player.CurrentClass != archetypeClass) {
            Singleton<Session>.Instance.Player.CurrentClass = archetypeClass;
        }
        
        StateMachine fsm = GetComponent<StateMachine>();
        fsm.SendEvent("Deactivate");
    }
}
