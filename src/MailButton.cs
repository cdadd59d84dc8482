/*
 * Drives one entry in the mailbox list. Assigning Message sets the title text and tag, and each
 * LateUpdate the ActivationController toggles the unread alert and the expiry badge while the
 * remaining time is printed. OpenMail opens a MessageScroll whose button callback marks the mail
 * read or, for gifts, collects it and destroys this button.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System;

public class MailButton : MonoBehaviour
{
    public Image BG;
    public Image alert;
    public GameObject expiry;
    public TextMeshProUGUI expiryTime;
    MailBoxUI.Message message;
    public MailBoxUI.Message Message
    {
        set
        {
            // Setting null clears the reference but leaves the previous title text.
            message = value;
            if (message != null)
            {
                TitleText.text = message.title.Localise();
                // Stores the untranslated key on a TextTag, which TitleText must carry or this
                // line throws.
                TitleText.GetComponent<TextTag>().Tag = message.title;
            }
        }
    }

    public Text TitleText;

    ActivationController activation = new ActivationController();

    void Awake()
    {
        // The alert shows while the message is unread; activation.Update re-evaluates both
        // conditions.
        activation.Add(alert.gameObject, () => message != null && !message.read, false);
        // The expiry badge shows only while secondsLeft is positive.
        activation.Add(expiry, () => message != null && message.secondsLeft > 0, false);
    }

    void LateUpdate()
    {
        activation.Update();
        if (message != null && message.secondsLeft > 0)
        {
            // For example, 3725 seconds becomes 1 h 2 min 5 s before formatting.
            var timespan = TimeSpan.FromSeconds(message.secondsLeft);
            expiryTime.text = RealtimeManager.TimeSpanToString(timespan);
        }
    }

    public void OpenMail()
    {
        // Clears the EventSystem selection before the scroll opens.
        EventSystem.current.SetSelectedGameObject(null);
        if(message != null)
        {
            // Message types without a case here open nothing.
            switch(message.messageType)
            {
                // close
                case MessageScroll.EMessageType.Generic:
                    MessageScroll.Show("MB_CLOSE".Localise(), message, () =>
                    {
                        // The callback reads the message field when it runs, not when the scroll
                        // opened.
                        Singleton<MailBoxUI>.Instance.Read(message.id);
                    }, message.messageType);
                    break;

                case MessageScroll.EMessageType.Gift:
                    // collect & close
                    MessageScroll.Show("MB_COLLECT".Localise(), message, () =>
                    {
                        Singleton<MailBoxUI>.Instance.Collect(message.id);
                        // A collected gift's entry is removed from the list, while Generic and
                        // Evil entries remain.
                        Destroy(gameObject);
                    }, message.messageType);
                    break;

                case MessageScroll.EMessageType.Evil:
                    MessageScroll.Show("MB_CLOSE".Localise(), message, () =>
                    {
                        Singleton<MailBoxUI>.Instance.Read(message.id);
                    }, message.messageType);
                    break;
            }

        }
    }

}
