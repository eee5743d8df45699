using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

// Grow the damage numbers that Valheim floats over enemies. Valheim keeps a list of TMP
// world texts (DamageText.AddInworldText) and places them with UpdateWorldTexts, so
// to resize them we patch that placement and time the scale off each text's own life.
namespace CaltaRex
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.jalrero.valheim.caltarex";
        public const string PluginName = "Lanrorio's Combat Text";
        public const string PluginVersion = "1.2.1";

        public const float SizeScale = 2f;
        public const float CritSizeScale = 3f;
        private const float CritPeakScale = 3.5f;
        private const float CritScaleTime = 0.017f;
        private const float CritShrinkTime = 0.14f;
        private const float NormalDurationFactor = 0.45f;
        // Sideways drift per second, as a fraction of the visible height at the text's depth.
        private const float FlingSpeed = 0.45f;
        // Upward speed, as a fraction of the visible height at the text's depth.
        private const float FlingRise = 0.17f;
        // Downward pull on the rise.
        private const float FlingGravity = 0.6f;
        // How far away enemy hits still show their numbers.
        private const float EnemyTextDistance = 80f;
        // A hit this many times the trailing average pops like a crit.
        private const float BigHitFactor = 2f;
        private const int BigHitSamples = 20;

        private static ManualLogSource Log;

        private static ConfigEntry<string> FontName;

        // Resolved by name so we don't depend on a particular game version's layout.
        private static readonly Type WorldTextType = AccessTools.Inner(typeof(DamageText), "WorldTextInstance");
        private static readonly FieldInfo TextsField = AccessTools.Field(typeof(DamageText), "m_worldTexts");
        private static readonly AccessTools.FieldRef<object, TMP_Text> TextFieldRef = WorldTextRef<TMP_Text>("m_textField");
        private static readonly AccessTools.FieldRef<object, float> TimerRef = WorldTextRef<float>("m_timer");
        private static readonly AccessTools.FieldRef<object, Vector3> WorldPosRef = WorldTextRef<Vector3>("m_worldPos");
        private static readonly AccessTools.FieldRef<object, float> DurationRef = WorldTextRef<float>("m_duration");
        private static readonly FieldInfo BackstabTimeField = AccessTools.Field(typeof(Character), "m_backstabTime");

        /// <summary>
        /// This is the per-label state. BaseSize is the size at tagging and already includes the
        /// font scale.
        /// </summary>
        private sealed class Tracked
        {
            public float BaseSize;
            public bool Crit;
            public Character Victim;
            public Vector3 Jitter;
            public float Side;
        }
        /// <summary>
        /// Texts are keyed by their label, since the game's entries are private objects.
        /// </summary>
        private static readonly Dictionary<TMP_Text, Tracked> Live = new Dictionary<TMP_Text, Tracked>();
        private static readonly List<TMP_Text> Dead = new List<TMP_Text>();
        private static readonly Queue<float> RecentHits = new Queue<float>();
        private static float _recentSum;

        private struct EnemyHit
        {
            public float Time;
            public Vector3 Point;
            public Character Victim;
            public bool Backstab;
        }
        private static readonly List<EnemyHit> EnemyHits = new List<EnemyHit>();
        private const float PointLifetime = 2f;

        private static TMP_FontAsset _font;
        private static string _fontFor;
        private static float _fontScale = 1f;

        private void Awake()
        {
            Log = Logger;
            FontName = Config.Bind("General", "Font", "Federo-Regular.ttf",
                "Font for the numbers on enemies. Empty uses the game's own. Either the name of a font the game has loaded (the list is written to the BepInEx log when you enter a world, e.g. Valheim-Norse), or the file name of a .ttf/.otf in the 'fonts' folder next to this mod's DLL (e.g. Diablo.ttf). Takes effect on the next hit. The default, Federo (SIL Open Font License, see fonts/OFL.txt), is the closest free match to WoW's Friz Quadrata.");
            try
            {
                // Every patch class in the assembly is applied. An exception leaves combat text as
                // the game draws it.
                new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo($"{PluginName} {PluginVersion} loaded - scaling DamageText world text {SizeScale}x with a WoW-style crit pop.");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"{PluginName} failed to patch, leaving combat text vanilla: {e}");
            }
        }

        // The world-text type is private; cache a typed getter for one of its
        // fields so the patches can read and write it without reflecting per frame.
        private static AccessTools.FieldRef<object, F> WorldTextRef<F>(string name)
        {
            // Returns null when the type or field is absent, which is why every caller checks for
            // null before use.
            FieldInfo f = WorldTextType == null ? null : AccessTools.Field(WorldTextType, name);
            return f == null ? null : AccessTools.FieldRefAccess<object, F>(f);
        }

        // True when the value is at least BigHitFactor times the average of the
        // recent hits; the value is then added to that history.
        private static bool IsBigHit(float value)
        {
            // At least BigHitSamples / 4 = 5 earlier hits are needed before anything counts as
            // big, so the first hits after loading never pop. With a history averaging 100, a hit
            // of 200 or more is big.
            bool big = RecentHits.Count >= BigHitSamples / 4
                       && _recentSum > 0f && value >= _recentSum / RecentHits.Count * BigHitFactor;
            RecentHits.Enqueue(value);
            _recentSum += value;
            // The history holds at most BigHitSamples values, and the running sum drops each value
            // as it leaves so the average never needs a full recount.
            if (RecentHits.Count > BigHitSamples) _recentSum -= RecentHits.Dequeue();
            return big;
        }

        // The asset is built once per distinct font name, and a name that does not
        // resolve leaves the text in the game's font rather than invisible.
        private static TMP_FontAsset CustomFont(Material vanilla, TMP_FontAsset vanillaFont)
        {
            string name = (FontName?.Value ?? "").Trim();
            // The last name is cached even when it failed to resolve, so a bad name is tried once
            // and not searched again on every hit until the setting changes.
            if (name == _fontFor) return _font;
            _fontFor = name;
            _font = null;
            // An empty name means the game's own font. Returning null here leaves the label
            // untouched.
            if (name.Length == 0) return null;
            // Alongside the DLL, so the mod is one folder.
            string file = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "",
                "fonts", name);
            if (File.Exists(file))
            {
                try
                {
                    // Face index 0, sampled at 90 points with 9 padding into a 1024x1024 SDF
                    // atlas.
                    _font = TMP_FontAsset.CreateFontAsset(file, 0, 90, 9,
                        UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024);
                    if (_font != null) _font.name = Path.GetFileNameWithoutExtension(name);
                }
                catch (Exception e)
                {
                    Log?.LogWarning($"Font file {file} failed to load: {e.Message}");
                }
                // Use a copy of vanilla's material so the look stays the game's, with
                // the atlas and its sampling values taken from the asset we made.
                if (_font != null && vanilla != null)
                {
                    Material m = _font.material;
                    // A new material, so the game's shared material is never edited and its own
                    // texts keep their look.
                    var shared = new Material(vanilla);
                    shared.SetTexture(ShaderUtilities.ID_MainTex, _font.atlasTexture);
                    shared.SetFloat(ShaderUtilities.ID_TextureWidth, m.GetFloat(ShaderUtilities.ID_TextureWidth));
                    shared.SetFloat(ShaderUtilities.ID_TextureHeight, m.GetFloat(ShaderUtilities.ID_TextureHeight));
                    shared.SetFloat(ShaderUtilities.ID_GradientScale, m.GetFloat(ShaderUtilities.ID_GradientScale));
                    // The shader ratios depend on the gradient scale just copied in, so they are
                    // recomputed after it is set.
                    ShaderUtilities.UpdateShaderRatios(shared);
                    _font.material = shared;
                    Log?.LogInfo($"Combat text font uses vanilla's shader {vanilla.shader?.name}");
                }
            }
            else
            {
                // No file: treat the name as one the game has loaded.
                var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                for (int i = 0; i < fonts.Length; i++)
                    if (fonts[i] != null && fonts[i].name == name) { _font = fonts[i]; break; }
            }
            if (_font == null)
                Log?.LogWarning(File.Exists(file)
                    ? $"Font file {file} could not be loaded. Using the game's font."
                    : $"Font '{name}' not found - not a loaded font name and no file at {file}. Using the game's font.");
            else
            {
                // Scale the custom font so its digits stand as tall as the game font's.
                float want = DigitHeight(vanillaFont);
                float have = DigitHeight(_font);
                // For example, game digits at 0.7 of point size and custom digits at 0.5 give
                // x1.4. If either font cannot be measured, the scale stays at 1.
                _fontScale = want > 0f && have > 0f ? want / have : 1f;
                Log?.LogInfo($"Combat text font: {_font.name}, sized x{_fontScale:F2} so its digits stand as tall as {vanillaFont?.name}'s");
            }
            return _font;
        }

        // A digit's glyph height relative to the face's pointSize. Zero when the
        // font cannot be measured.
        private static float DigitHeight(TMP_FontAsset f)
        {
            if (f == null) return 0f;
            // This is the code point of the character '8'.
            const uint DigitEight = 0x38;
            // A dynamic asset may not hold the glyph yet. Adding it first lets the lookup below
            // find it.
            f.TryAddCharacters("8", false);
            if (!f.characterLookupTable.TryGetValue(DigitEight, out var c) || c.glyph == null
                || !(f.faceInfo.pointSize > 0f))
                return 0f;
            // Dividing by pointSize makes fonts sampled at different sizes comparable.
            return c.glyph.metrics.height / f.faceInfo.pointSize * f.faceInfo.scale;
        }

        // A damage text carries no link back to its hit. MarkEnemyHit records each
        // enemy hit's point and victim, and a text added at that point is that hit's number.
        private static bool WasEnemyHit(Vector3 pos, out Character victim, out bool backstab)
        {
            victim = null;
            backstab = false;
            float now = Time.time;
            for (int i = EnemyHits.Count - 1; i >= 0; i--)
            {
                // Entries older than PointLifetime are dropped while scanning, even when they
                // never matched.
                if (now - EnemyHits[i].Time > PointLifetime) { EnemyHits.RemoveAt(i); continue; }
                // Exact equality works because the text is added with the very point stored from
                // the hit.
                if (EnemyHits[i].Point != pos) continue;
                victim = EnemyHits[i].Victim;
                backstab = EnemyHits[i].Backstab;
                // The entry is consumed, so one recorded hit tags at most one text.
                EnemyHits.RemoveAt(i);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A second Postfix on the same method lives in LogFonts; each is its own class.
        /// </summary>
        [HarmonyPatch(typeof(DamageText), nameof(DamageText.Awake))]
        private static class LogVanillaValues
        {
            private static void Postfix(DamageText __instance)
            {
                Log?.LogInfo($"vanilla DamageText: maxTextDistance={__instance.m_maxTextDistance} " +
                             $"smallFontDistance={__instance.m_smallFontDistance} " +
                             $"textDuration={__instance.m_textDuration} " +
                             $"fontSize large={__instance.m_largeFontSize} small={__instance.m_smallFontSize} " +
                             $"- enemy hits will use maxTextDistance={EnemyTextDistance}");
            }
        }

        // Logs the combat text's font and the name of every loaded TMP font asset,
        // so a font can be chosen by name.
        [HarmonyPatch(typeof(DamageText), nameof(DamageText.Awake))]
        private static class LogFonts
        {
            private static void Postfix(DamageText __instance)
            {
                var label = __instance.m_worldTextBase == null ? null : __instance.m_worldTextBase.GetComponent<TMP_Text>();
                Log?.LogInfo($"combat text font in use: {(label?.font == null ? "unknown" : label.font.name)}");
                var loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                var names = new List<string>();
                for (int i = 0; i < loaded.Length; i++)
                    if (loaded[i] != null && !names.Contains(loaded[i].name)) names.Add(loaded[i].name);
                Log?.LogInfo($"TMP font assets loaded ({names.Count}): {string.Join(", ", names)}");
            }
        }

        // Records every hit on a non-player, untamed character that shows damage text.
        // It counts as a backstab when the game set m_backstabTime this frame, or when
        // a staggering target takes a hit from a player or enemy.
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class MarkEnemyHit
        {
            private static float _saved = -1f;

            private static void Prefix(Character __instance, HitData hit, bool showDamageText)
            {
                if (!showDamageText || hit == null || __instance == null || __instance.IsPlayer() || __instance.IsTamed()) return;
                // Exact equality with Time.time means the game set the backstab time during this
                // same frame.
                bool backstab = BackstabTimeField != null && (float)BackstabTimeField.GetValue(__instance) == Time.time;
                float now = Time.time;
                while (EnemyHits.Count > 0 && now - EnemyHits[0].Time > PointLifetime) EnemyHits.RemoveAt(0);
                bool open = (hit.m_hitType == HitData.HitType.PlayerHit || hit.m_hitType == HitData.HitType.EnemyHit)
                            && __instance.IsStaggering();
                EnemyHits.Add(new EnemyHit { Time = Time.time, Point = hit.m_point, Victim = __instance, Backstab = backstab || open });

                // Reach extended around this one call only; the Postfix restores it.
                var dt = DamageText.instance;
                // Reach is only ever raised, never lowered. _saved stays at -1 when nothing was
                // changed.
                if (dt != null && dt.m_maxTextDistance < EnemyTextDistance)
                {
                    _saved = dt.m_maxTextDistance;
                    dt.m_maxTextDistance = EnemyTextDistance;
                }
            }

            private static void Postfix()
            {
                // A value of -1 means the Prefix changed nothing, so there is nothing to restore.
                if (_saved < 0f) return;
                var dt = DamageText.instance;
                if (dt != null) dt.m_maxTextDistance = _saved;
                _saved = -1f;
            }
        }

        // Tags a newly added text when it belongs to an enemy hit recorded by MarkEnemyHit.
        [HarmonyPatch(typeof(DamageText), nameof(DamageText.AddInworldText))]
        private static class TagNewText
        {
            private static bool _warned;

            // Counts the texts before the call so Tag only handles a newly appended text.
            private static void Prefix(DamageText __instance, out int __state)
                => __state = (TextsField?.GetValue(__instance) as IList)?.Count ?? -1;

            // A tagging failure must not break DamageText: log once and leave the text vanilla.
            private static void Postfix(DamageText __instance, DamageText.TextType type, Vector3 pos, int __state)
            {
                try { Tag(__instance, type, pos, __state); }
                catch (Exception e)
                {
                    if (_warned) return;
                    _warned = true;
                    Log?.LogWarning($"Combat text tagging failed, further failures are not logged: {e}");
                }
            }

            private static void Tag(DamageText damageText, DamageText.TextType type, Vector3 pos, int countBefore)
            {
                if (!WasEnemyHit(pos, out var victim, out bool backstab)) return;
                var texts = TextsField?.GetValue(damageText) as IList;
                // Going on only when the list grew means the last entry is the text this call
                // appended.
                if (texts == null || texts.Count <= countBefore || TextFieldRef == null) return;
                TMP_Text label = TextFieldRef(texts[texts.Count - 1]);
                // A text already tracked keeps its record.
                if (label == null || Live.ContainsKey(label)) return;
                // The font swap and its size factor come before BaseSize is captured, so every
                // later resize keeps the digit-height match.
                var font = CustomFont(label.fontSharedMaterial, label.font);
                if (font != null) { label.font = font; label.fontSize *= _fontScale; }

                bool crit = type == DamageText.TextType.Bonus || type == DamageText.TextType.Weak || backstab;
                // A normal hit well above the recent average pops like a crit.
                float damage;
                // Only numeric text enters the hit history. Text that does not parse is neither
                // counted nor popped.
                if (type == DamageText.TextType.Normal
                    && float.TryParse(label.text, NumberStyles.Float, CultureInfo.InvariantCulture, out damage)
                    && IsBigHit(damage)) crit = true;

                // Offset of the text from the hit point, kept while it follows the victim.
                Vector3 jitter = Vector3.zero;
                // This keeps whatever offset the game put between the text and the hit point, so
                // the number stays in the same spot relative to the victim.
                if (WorldPosRef != null)
                    jitter = WorldPosRef(texts[texts.Count - 1]) - pos;

                // Normal numbers get a shorter life; crits keep the game's.
                if (!crit && DurationRef != null)
                {
                    // Written through the ref, so the game's own list entry expires sooner.
                    ref float duration = ref DurationRef(texts[texts.Count - 1]);
                    duration *= NormalDurationFactor;
                }

                Tracked rec = new Tracked { BaseSize = label.fontSize, Crit = crit, Victim = victim, Jitter = jitter };
                // The side is picked once per text so its drift never changes direction.
                rec.Side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                Live[label] = rec;
            }
        }

        // Before the game moves its texts, place each tracked one at its victim's top
        // point plus its offset; normal hits are also flung aside over their life.
        [HarmonyPatch(typeof(DamageText), nameof(DamageText.UpdateWorldTexts))]
        private static class AnchorToVictim
        {
            /// <summary>
            /// This runs before the game's update, so the game projects the position written here
            /// in the same frame.
            /// </summary>
            private static void Prefix(DamageText __instance)
            {
                var texts = TextsField?.GetValue(__instance) as IList;
                Camera cam = Camera.main;
                if (texts == null || cam == null || TextFieldRef == null || TimerRef == null || WorldPosRef == null) return;

                for (int i = 0; i < texts.Count; i++)
                {
                    object txt = texts[i];
                    TMP_Text label = TextFieldRef(txt);
                    // A destroyed victim compares equal to null under Unity's overload. Its text
                    // then keeps its last position and is still resized.
                    if (label == null || !Live.TryGetValue(label, out Tracked rec) || rec.Victim == null) continue;

                    Vector3 anchor = rec.Victim.GetTopPoint() + rec.Jitter;
                    WorldPosRef(txt) = rec.Crit ? anchor
                        : anchor + Fling(cam, anchor, TimerRef(txt), rec.Side);
                }
            }
        }

        [HarmonyPatch(typeof(DamageText), nameof(DamageText.UpdateWorldTexts))]
        private static class ScaleTexts
        {
            private static void Postfix(DamageText __instance)
            {
                var texts = TextsField?.GetValue(__instance) as IList;
                if (texts == null || TextFieldRef == null || TimerRef == null) return;

                // Drop records whose text object was destroyed.
                Dead.Clear();
                // Unity's overloaded == reports destroyed labels as null while the dictionary
                // still holds their key.
                foreach (var kv in Live) if (kv.Key == null) Dead.Add(kv.Key);
                for (int i = 0; i < Dead.Count; i++) Live.Remove(Dead[i]);

                for (int i = 0; i < texts.Count; i++)
                {
                    object txt = texts[i];
                    TMP_Text label = TextFieldRef(txt);
                    if (label == null || !Live.TryGetValue(label, out Tracked rec)) continue;

                    // Timer counts up to the text's lifetime, so it reads directly as age.
                    float age = TimerRef(txt);
                    // Crits start at 3x, peak at 3 x 3.5 = 10.5x at 0.017 s, and settle back to 3x
                    // by 0.14 s. Normal hits stay at 2x.
                    float factor = rec.Crit ? CritSizeScale * CritCurve(age) : SizeScale;
                    // The size is recomputed from BaseSize every frame rather than multiplied, so
                    // the factors never compound.
                    label.fontSize = rec.BaseSize * factor;
                }
            }
        }

        private static float CritCurve(float age)
        {
            // This is a fast swell to CritPeakScale, followed by a linear shrink back to 1.
            if (age < CritScaleTime) return Mathf.Lerp(1f, CritPeakScale, age / CritScaleTime);
            if (age < CritShrinkTime) return Mathf.Lerp(CritPeakScale, 1f, (age - CritScaleTime) / (CritShrinkTime - CritScaleTime));
            return 1f;
        }

        // Offset at age t, scaled by the visible height at the anchor's depth so the
        // motion looks the same on screen at any distance: sideways by FlingSpeed * t
        // to the chosen side, and up by FlingRise * t less half of FlingGravity * t^2.
        // Nothing when the anchor is behind the camera.
        private static Vector3 Fling(Camera cam, Vector3 anchor, float age, float side)
        {
            Transform c = cam.transform;
            // Depth is measured along the view direction, not as straight distance.
            float depth = Vector3.Dot(anchor - c.position, c.forward);
            if (depth <= 0f) return Vector3.zero;
            float half = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
            // This is the visible height at that depth. For example, a 60 degree field of view at
            // depth 10 gives about 11.5 units.
            float world = 2f * depth * Mathf.Tan(half);

            float h = side * FlingSpeed * age;
            // The rise peaks at t = FlingRise / FlingGravity, about 0.28 s, then falls.
            float v = FlingRise * age - 0.5f * FlingGravity * age * age;
            return (c.right * h + c.up * v) * world;
        }
    }
}
