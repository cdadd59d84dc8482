/*
 * Runs one rating dialog from creation to destruction. Start wires each star to Rate with its
 * 1-based position and sets up the decline and submit buttons. It hides the feedback field and
 * borrows a pooled conversation UI. A rating below 4 sends the rating and switches the dialog to
 * feedback mode. Any higher rating sends it, closes the dialog and opens the store link. Submit
 * posts the typed feedback and closes. OnDestroy logs an exit for whichever stage was open and
 * returns the conversation UI to the pool.
 */
using UnityEngine;
using UnityEngine.UI;
using Onboarding;
using System.Collections.Generic;

public class RatingPromptUI : MonoBehaviour 
{
    [SerializeField]
    Transform panel;

    [SerializeField]
    GameObject starContainer;

    [SerializeField]
    List<Button> stars;

    [SerializeField]
    Button submit;

    [SerializeField]
    Button noThanks;

    [SerializeField]
    InputField feedback;

    [SerializeField]
    List<ConversationUI.Item> conversationItems;

    ConversationUI conversation;

    StateController controller = new StateController();

	void Start () 
    {
        for(int i = 0; i < stars.Count; i++)
        {
            // A per-iteration copy is captured so that each listener keeps its own value; with
            // five stars the listeners rate 1 through 5.
            int rating = i + 1;
            // Listeners added in code are cleared first, so a star press calls Rate only once.
            stars[i].onClick.RemoveAllListeners();
            stars[i].onClick.AddListener(() => { Rate(rating); });
        }
        noThanks.onClick.RemoveAllListeners();
        noThanks.onClick.AddListener(() => 
        {
            // Later is reported only when the player declines before rating; once feedback is
            // showing, the rating has already been sent and declining just closes the dialog.
            if (!feedback.gameObject.activeSelf)
            {
                SingletonConfig<Shop>.Instance.GetComponent<RatingPrompt>().Later();
            }
            Destroy(gameObject);
        });
        submit.onClick.RemoveAllListeners();
        submit.onClick.AddListener(Submit);

        feedback.gameObject.SetActive(false);

        // Both rules depend on the feedback field's visibility, which starts false and is turned
        // on only by Rate. Their actions toggle the submit button and the star row in opposite
        // directions.
        controller.Add(() => { return feedback.gameObject.activeSelf; }, () => { submit.gameObject.SetActive(true); }, () => { submit.gameObject.SetActive(false); });
        controller.Add(() => { return feedback.gameObject.activeSelf; }, () => { starContainer.SetActive(false); }, () => { starContainer.SetActive(true); });

        conversation = OnboardingManager.Instance.GetPooledUI(OnboardingManager.Instance.ConversationUIPrefab).GetComponent<ConversationUI>();
        conversation.Init(conversationItems, false, false, () => { }, null);
        conversation.ActorUI[0].Arrows.SetActive(false);
        conversation.ActorUI[0].Arrows = null;
        // With its raycaster off, the conversation overlay no longer receives pointer events.
        conversation.GetComponentInChildren<GraphicRaycaster>().enabled = false;

        Analytics.OnNavAction("rating_prompt", "rating", "main_area", "enter");
    }

    void Update()
    {
        controller.Update();
    }

    void Rate(int stars)
    {
        SingletonConfig<Shop>.Instance.GetComponent<RatingPrompt>().Rate(stars);
        // Ratings of 1 to 3 ask for written feedback, and ratings of 4 or 5 go to the store.
        if (stars < 4)
        {
            conversation.ShowNextItem();
            conversation.TapToContinue.SetActive(false);
            feedback.gameObject.SetActive(true);
            Analytics.OnNavAction("rating_prompt", "rating", "main_area", "rate " + stars);
            Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "enter");
        }
        else
        {
            // Unity defers Destroy to the end of the frame, so the analytics and store lines below
            // still run.
            Destroy(gameObject);
            Analytics.OnNavAction("rating_prompt", "rating", "main_area", "rate " + stars);
            SingletonConfig<Shop>.Instance.GetComponent<RatingPrompt>().GoToStoreUri();
        }
    }

    void Submit()
    {
        SingletonConfig<Shop>.Instance.GetComponent<RatingPrompt>().Feedback(feedback.text);
        Destroy(gameObject);
        Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "entered feedback");
    }

    void OnDestroy()
    {
        // The feedback field's visibility tells which stage the player left from, so the exit
        // event carries the right label.
        if (feedback.gameObject.activeSelf)
        {
            Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "exit");
        }
        else
        {
            Analytics.OnNavAction("rating_prompt", "rating", "main_area", "exit");
        }
        conversation.Close();
        // The conversation UI goes back to the pool instead of being destroyed with this dialog.
        OnboardingManager.Instance.ReturnPooledUI(conversation.gameObject);
    }
}
