/*
 * Tints the _Color of every child renderer toward the arena override theme's light colour. Awake
 * stores each renderer's starting colour. Each frame, Update multiplies that stored colour by a
 * tint. The tint stays white unless an override theme with a directional light is active, so tints
 * never build up across frames.
 */
using UnityEngine;
using System.Collections.Generic;

public class EnvironmentThemeTinter : MonoBehaviour
{
    private class RendererWithTint
    {
        public Renderer renderer;
        public Color defaultTint;
        public RendererWithTint(Renderer r)
        {
            renderer = r;
            defaultTint = r.material.GetColor("_Color");
        }
    }

    List<RendererWithTint> Renderers;

	[SerializeField] float maxEnironmentThemeTint;

    void Awake()
    {
        CollectRenderers();
    }

	void Update ()
    {
        Color tint = Color.white;
        if (BattleArena.Instance && 
            BattleArena.Instance.OverrideThemeStrength > 0 &&
			BattleArena.Instance.OverrideTheme &&
            BattleArena.Instance.OverrideTheme.OverrideDirectionalLight)
        {
			// Strength is capped by maxEnironmentThemeTint. For example, an override strength of
			// 0.8 with a cap of 0.5 moves white halfway toward the light colour.
			float strength = Mathf.Min(maxEnironmentThemeTint, BattleArena.Instance.OverrideThemeStrength);
            Color c = BattleArena.Instance.OverrideTheme.DirectionalLightColor;
            c.a = 1;
            tint = Color.Lerp(tint, c, strength);
        }

        SetTint(tint);
	}

    void CollectRenderers()
    {
        Renderers = new List<RendererWithTint>();

        var renderers = GetComponentsInChildren<Renderer>();
        foreach (Renderer r in renderers)
        {
            Renderers.Add(new RendererWithTint(r));
        }
    }

    void SetTint(Color c)
    {
        for (int i = 0; i < Renderers.Count; ++i)
        {
            Renderers[i].renderer.material.SetColor("_Color", c * Renderers[i].defaultTint);
        }
    }
}
