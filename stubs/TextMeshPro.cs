// Plain stand-in for the parts of TextMeshPro that the plug-in and the stand-in game call. Labels
// hold their text, font and size and draw nothing; font assets read real font files through
// SixLabors.Fonts, so that glyph sizes are those of the font.
using System.Collections.Generic;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;
using UnityEngine;
using UnityEngine.TextCore;
using Glyph = UnityEngine.TextCore.Glyph;
using GlyphMetrics = UnityEngine.TextCore.GlyphMetrics;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        private TMP_FontAsset _font;

        public string text { get; set; }
        public float fontSize { get; set; }
        public Material fontSharedMaterial { get; set; }

        // A new font brings its own material, as in TextMeshPro.
        public TMP_FontAsset font
        {
            get => _font;
            set { _font = value; fontSharedMaterial = value?.material; }
        }
    }

    public class TMP_Character
    {
        public Glyph glyph;
    }

    public class TMP_FontAsset : Object
    {
        private Font _source;

        public Material material { get; set; }
        public Texture2D atlasTexture { get; private set; }
        public FaceInfo faceInfo { get; private set; }
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();

        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize,
            int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            var family = new FontCollection().Add(fontFilePath);
            var asset = new TMP_FontAsset
            {
                _source = family.CreateFont(samplingPointSize),
                name = family.Name,
                faceInfo = new FaceInfo { pointSize = samplingPointSize, scale = 1f },
                atlasTexture = new Texture2D(atlasWidth, atlasHeight),
                material = new Material(new Shader { name = "TextMeshPro/Distance Field" })
            };
            asset.material.SetTexture(ShaderUtilities.ID_MainTex, asset.atlasTexture);
            asset.material.SetFloat(ShaderUtilities.ID_TextureWidth, atlasWidth);
            asset.material.SetFloat(ShaderUtilities.ID_TextureHeight, atlasHeight);
            asset.material.SetFloat(ShaderUtilities.ID_GradientScale, atlasPadding + 1);
            return asset;
        }

        // Adds each character the font has, its glyph measured in points at the sampling size.
        // False when any is missing.
        public bool TryAddCharacters(string characters, bool includeFontFeatures)
        {
            bool all = true;
            foreach (char ch in characters)
            {
                if (characterLookupTable.ContainsKey(ch)) continue;
                if (!_source.TryGetGlyphs(new CodePoint(ch), out _)) { all = false; continue; }
                var bounds = TextMeasurer.MeasureBounds(ch.ToString(), new TextOptions(_source));
                characterLookupTable[ch] = new TMP_Character
                    { glyph = new Glyph { metrics = new GlyphMetrics { height = bounds.Height } } };
            }
            return all;
        }
    }

    public static class ShaderUtilities
    {
        public const int ID_MainTex = 1;
        public const int ID_TextureWidth = 2;
        public const int ID_TextureHeight = 3;
        public const int ID_GradientScale = 4;

        // Shading is not drawn here, so there are no ratios to keep.
        public static void UpdateShaderRatios(Material mat) { }
    }
}
