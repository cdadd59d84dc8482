/*
 * Plays the configured sound on a click, unless the object has a Button that is currently
 * non-interactable; objects without a Button always play it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ButtonSound : MonoBehaviour, IPointerClickHandler
{
    public SoundManager.ESound Sound = SoundManager.ESound.BUTTON_GENERIC;

    private Button button;

    void Start()                        { button = GetComponent<Button>(); }
    void Update()                       { }

    public void OnPointerClick(PointerEventData data)
    {
        bool shouldPlaySound = true;

        if (button && button.interactable == false)
            shouldPlaySound = false;

        if (shouldPlaySound)
            Singleton<SoundManager>.Instance.PlaySound(Sound);
    }
}
