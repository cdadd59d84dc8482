/*
 * Reward icon that opens an information message box when clicked, built from TitleText, Body and
 * an optional factory for extra content.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


public class PreviewableRewardUI : RewardUI
{   
    public Button button;

    public string TitleText
    {
        get;
        set;
    }

    public string Body
    {
        get;
        set;
    }

    /// <summary>
    /// Called on each click to build the extra content passed to the message box; null means a
    /// text-only box.
    /// </summary>
    public Func<GameObject> CreateCustomContent
    {
        get;
        set;
    }


    void Start()
    {
       
    }

    void Update()
    {
    }

    /// <summary>
    /// Always plays the button sound first. With both a title and a body the text is
    /// "Title:\n\nBody", and with only a title it is the title alone. When CreateCustomContent is
    /// set, a box is always shown, with empty text if there is no title. Without the factory and
    /// without a title, nothing is enqueued, and Body never appears without a title. Each box has a
    /// single button labelled with the localised FE_OK string.
    /// </summary>
    public void OnPointerClick()
    {
        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
        if(CreateCustomContent != null)
        {
            if (TitleText != string.Empty && Body != string.Empty)
            {
                Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("{0}:\n\n{1}", TitleText, Body), true, new System.Collections.Generic.List<MessageBox.ButtonData>
                {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                },
                null, null,
                CreateCustomContent()
                );
            }
            else if (TitleText != string.Empty)
            {
                Singleton<MessageBoxManager>.Instance.Enqueue(TitleText, true, new System.Collections.Generic.List<MessageBox.ButtonData>
                {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                },
                null, null,
                CreateCustomContent()
                );
            }
            else
            {
                Singleton<MessageBoxManager>.Instance.Enqueue(string.Empty, true, new System.Collections.Generic.List<MessageBox.ButtonData>
                {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                },
                null, null,
                CreateCustomContent());
            }
        }
        else if (TitleText != string.Empty && Body != string.Empty)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("{0}:\n\n{1}", TitleText, Body), true, new System.Collections.Generic.List<MessageBox.ButtonData>
            {
                new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
            },
            null, null, 
            null);
        }
        else if (TitleText != string.Empty)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(TitleText, true, new System.Collections.Generic.List<MessageBox.ButtonData>
            {
                new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
            },
                null, null,

            null);
        }
    }

    private void OnDestroy()
    {

    }
}
