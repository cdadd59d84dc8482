// Stand-in for TextMeshPro (TMPro; engine package not available here): text components that hold their text, font and
// material, and read <link> tags out of the text. Nothing is laid out, so no point hits a link unless the host says so.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }

    public static class ShaderUtilities
    {
        public static int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
    }

    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string shownText;

        public string GetLinkText() => shownText.Substring(linkTextfirstCharacterIndex, linkTextLength);
    }

    public class TMP_TextInfo
    {
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_fontMaterial;

        public virtual string text
        {
            get => m_text;
            set { if (m_text == value) return; m_text = value; SetVerticesDirty(); }
        }
        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; SetAllDirty(); } }
        public virtual Material fontMaterial { get => m_fontMaterial; set { m_fontMaterial = value; SetMaterialDirty(); } }

        // Links by position in the text with its rich-text tags taken out, as the text is shown.
        public TMP_TextInfo textInfo
        {
            get
            {
                var links = new List<TMP_LinkInfo>();
                var shown = new StringBuilder();
                string s = m_text ?? string.Empty;
                int openAt = -1;
                for (int i = 0; i < s.Length; i++)
                {
                    int close = s[i] == '<' ? s.IndexOf('>', i + 1) : -1;
                    if (close < 0 || close == i + 1) { shown.Append(s[i]); continue; }
                    string tag = s.Substring(i + 1, close - i - 1);
                    if (tag.StartsWith("link=", StringComparison.OrdinalIgnoreCase))
                        openAt = shown.Length;
                    else if (tag.Equals("/link", StringComparison.OrdinalIgnoreCase) && openAt >= 0)
                    {
                        links.Add(new TMP_LinkInfo { linkTextfirstCharacterIndex = openAt, linkTextLength = shown.Length - openAt });
                        openAt = -1;
                    }
                    i = close;
                }
                string all = shown.ToString();
                return new TMP_TextInfo { linkInfo = links.ConvertAll(l => { l.shownText = all; return l; }).ToArray() };
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        // Set by the host to say which link (index into textInfo.linkInfo) a point hits; -1 is none.
        public static Func<TMP_Text, Vector3, Camera, int> linkHitTest;

        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) =>
            linkHitTest != null ? linkHitTest(text, position, camera) : -1;
    }
}
