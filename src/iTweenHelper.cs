/*
 * Sets the color or alpha of this object's Image, doing nothing without one, and forwards
 * OnComplete to an optional action.
 */
using UnityEngine;
using UnityEngine.UI;

public class iTweenHelper : MonoBehaviour
{
    public System.Action onComplete;

	// Use this for initialization
	void Start ()
    {
	
	}
	
	// Update is called once per frame
	void Update ()
    {
	
	}

    public void SetColor(Color c)
    {
        Image img = GetComponent<Image>();
        if (img)
        {
            img.color = c;
        }
    }

    public void SetAlpha(float a)
    {
        Image img = GetComponent<Image>();
        if (img)
        {
            // Color is a struct, so the copy is changed and assigned back.
            Color c = img.color;
            c.a = a;
            img.color = c;
        }
    }

    public void OnComplete()
    {
        if (onComplete != null)
        {
            onComplete();
        }
    }
}
