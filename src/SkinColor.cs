using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FulingHeckler;

/// <summary>
/// Recolours one Fuling's skin. When the body shader has hue/saturation/brightness controls,
/// those are driven directly; otherwise each renderer gets a simple tint on top of its own colour.
/// When colouring is off, the renderers go back to normal.
/// </summary>
internal class SkinColor
{
    readonly List<Renderer> _body; // the renderers whose look belongs to this skin
    readonly bool _hsv;            // whether the body shader has an _Hue property to drive
    readonly Dictionary<Renderer, Color> _originalTint = new();
    readonly MaterialPropertyBlock _block = new();
    /// <summary>
    /// The signature rounds to three decimals, so changes smaller than that don't re-touch the
    /// renderers.
    /// </summary>
    string _applied;               // last look, so we don't touch renderers every frame for nothing
    static bool _logged;

    public SkinColor(IEnumerable<Renderer> bodyRenderers)
    {
        _body = bodyRenderers.Where(r => r != null).ToList();
        // One body material with _Hue switches every renderer to the hue path. Renderers without
        // it then get the floats set on their blocks with no visible effect.
        _hsv = _body.Any(r => r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Hue"));
        foreach (var r in _body)
            if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color"))
                _originalTint[r] = r.sharedMaterial.GetColor("_Color");
        if (!_logged)
        {
            _logged = true;
            var shaders = _body.Where(r => r.sharedMaterial != null && r.sharedMaterial.shader != null)
                .Select(r => r.sharedMaterial.shader.name).Distinct().ToArray();
            Plugin.Log.LogInfo($"Skin colour: {(_hsv ? "hue/saturation/brightness shift" : "tint fallback (shader has no hue control)")}, body shader(s): {string.Join(", ", shaders)}.");
        }
    }

    public void Apply()
    {
        bool on = Look.Recolor;
        float hue = Look.Hue, sat = Look.Saturation, bright = Look.Brightness;
        string sig = on ? $"{hue:0.###}|{sat:0.###}|{bright:0.###}" : "off";
        if (sig == _applied) return;
        _applied = sig;

        foreach (var r in _body)
        {
            if (r == null) continue;
            // The existing block is read first so that properties set elsewhere on the renderer
            // survive the write.
            r.GetPropertyBlock(_block);
            if (_hsv)
            {
                // Zero means no shift, so turning colouring off writes zeros rather than removing
                // the properties.
                _block.SetFloat("_Hue", on ? hue : 0f);
                _block.SetFloat("_Saturation", on ? sat : 0f);
                _block.SetFloat("_Value", on ? bright : 0f);
            }
            else if (_originalTint.TryGetValue(r, out var orig))
            {
                // Brightness feeds the tint too, so a look defined only by hue/brightness still does something.
                var tint = on
                    ? Color.HSVToRGB(Mathf.Repeat(hue, 1f), Mathf.Clamp01(Mathf.Abs(sat)), Mathf.Clamp01(1f + bright))
                    : Color.white;
                // The tint multiplies the remembered colour, so switching off restores exactly the
                // original and repeated applies never compound.
                _block.SetColor("_Color", on ? orig * tint : orig);
            }
            r.SetPropertyBlock(_block);
        }
    }
}
