/*
 * A UI Text that strips anchor tags from its content, keeping the link text, and adds for each
 * link a transparent child button that opens the link's address. The setter and Start both pass
 * content through OnBeforeValueChange, so the stored text is already stripped.
 */
using System.Text.RegularExpressions;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

// <a href="asdf.com>TEXT</a>
public class TextWithHyperlinks : Text
{
    /// <summary>
    /// Three capture groups, address, link text and closing tag, which Regex.Split keeps in its
    /// output.
    /// </summary>
    static Regex hrefRegex = new Regex("<a href=\"([^>\\n\\s]+)\">(.*?)(</a>)");
    static string ClosingLinkTag = "</a>";

    public new string text
    {
        get {
            return base.text;
        }
        set {
            // Clearing only marks vertices dirty, and does nothing if already empty.
            if (string.IsNullOrEmpty(value))
            {
                if (string.IsNullOrEmpty(base.text)) return;
                base.text = string.Empty;
                this.SetVerticesDirty();
            }
            else if (base.text != value)
            {
                base.text = OnBeforeValueChange(value);
                this.SetAllDirty();
            }
        }
    }

    protected override void Start()
    {
        base.Start();

        base.text = OnBeforeValueChange(base.text);
    }

    string OnBeforeValueChange(string stringToParse)
    {
        var finalString = new StringBuilder();
        var splitByHref = hrefRegex.Split(stringToParse);

        for (int ii = 0; ii < splitByHref.Length; ++ii)
        {
            var split = splitByHref[ii];

            // if this is a link group, create the object
            if (ii + 2 < splitByHref.Length && !split.EndsWith("</a") && splitByHref[ii + 2] == ClosingLinkTag)
            {
                // For 'A <a href="u">T</a> B' the split gives 'A ', 'u', 'T', '</a>', ' B'; a
                // piece two before the closing tag is the address, so 'u' becomes a button while
                // 'T' and the outer text are appended, yielding 'A T B'.
                var xGo = new GameObject(split);

                Button xButton = xGo.AddComponent<Button>();
                var text = split;
                xButton.onClick.AddListener(() => 
                {
                    Debug.Log($"Button pressed: {text}");
                    Application.OpenURL(text);
                });
                
                Image img = xGo.AddComponent<Image>();
                // A fully transparent Image gives the button a graphic without drawing anything.
                img.color = new Color(0f, 0f, 0f, 0f);

                RectTransform rt = xGo.GetComponent<RectTransform>();
                rt.SetParent(this.transform, false);

                // Anchors 0..1 with zero offsets stretch the button over the whole text, so a
                // click anywhere on it opens the address.
                rt.offsetMin = rt.offsetMax = rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.anchorMax = new Vector2(1, 1);
            }
            else if(split != ClosingLinkTag && split != string.Empty)
            {
                finalString.Append(split);
            }
        }
        
        return finalString.ToString();
    }

    protected override void OnPopulateMesh(VertexHelper toFill)
    {
        base.OnPopulateMesh(toFill);
    }
}
