using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using Xunit;

// Harmony's patches and the plug-in's state are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaltaRex.Tests
{
    // The stand-in scene, set up once for the whole run: a camera, the game's fonts, the plug-in
    // loaded as BepInEx loads it, then the game's DamageText.
    internal static class Scene
    {
        /// <summary>
        /// Console output is caught from the static constructor on, so the plug-in's load and wake
        /// messages are in it; a test reads its length first to look only at what it logs
        /// afterwards.
        /// </summary>
        public static readonly StringWriter Log = new StringWriter();
        /// <summary>
        /// The base label gets this font, so it is the game's font and its digit height is the
        /// reference for the expected sizes.
        /// </summary>
        public static readonly TMP_FontAsset GameFont = LoadFont("DejaVuSans");
        public static readonly ConfigEntry<string> Font;
        public static readonly DamageText Game;
        public static readonly IList Texts;

        static Scene()
        {
            Console.SetOut(Log);
            // A config file from an earlier run is removed, so the Font line checked in the
            // loading test is written by this run's Bind.
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            // The camera stays at the origin, so a victim at z = 5 is hit at (0, 1.2, 5), about
            // 5.14 m away.
            new GameObject("Main Camera").AddComponent<Camera>();
            // Loaded before the plug-in so that two font assets exist; the wake log expects "(2)".
            LoadFont("DejaVuSerif");
            // A key bound again returns the entry already made for it, so if the plug-in has bound
            // General.Font this is its own entry and the arguments after the key are not used.
            Font = new GameObject("BepInEx").AddComponent<Plugin>().Config.Bind("General", "Font", "", "");
            var look = new GameObject("WorldText").AddComponent<TMP_Text>();
            look.font = GameFont;
            var go = new GameObject("DamageText");
            // Awake is held back until SetActive(true), so it runs only after m_worldTextBase is
            // set; the wake log names that label's font.
            go.SetActive(false);
            Game = go.AddComponent<DamageText>();
            Game.m_worldTextBase = look.gameObject;
            go.SetActive(true);
            // This is the live private list, so later adds and removals show in it.
            Texts = (IList)AccessTools.Field(typeof(DamageText), "m_worldTexts").GetValue(Game);
        }

        private static TMP_FontAsset LoadFont(string file) => TMP_FontAsset.CreateFontAsset(
            $"/usr/share/fonts/truetype/dejavu/{file}.ttf", 0, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024);
    }

    public class PluginTests
    {
        /// <summary>
        /// The cast throws when the field's type is not T.
        /// </summary>
        private static T Get<T>(object text, string field) => (T)AccessTools.Field(text.GetType(), field).GetValue(text);
        private static TMP_Text Label(object text) => Get<TMP_Text>(text, "m_textField");

        /// <summary>
        /// The victim stands on the camera's line of sight, distance metres ahead (behind when
        /// negative).
        /// </summary>
        private static Character Victim(float distance)
        {
            var victim = new GameObject("Victim").AddComponent<Character>();
            victim.transform.position = new Vector3(0f, 0f, distance);
            return victim;
        }

        // A hit at the victim's chest; returns the text it added, or null.
        private static object Hit(Character victim, float damage, DamageText.TextType type = DamageText.TextType.Normal,
            HitData.HitType by = HitData.HitType.PlayerHit, bool show = true)
        {
            // UpdateWorldTexts is not called during the hit, so a longer list means this hit added
            // the last entry.
            int before = Scene.Texts.Count;
            var hit = new HitData { m_point = victim.transform.position + new Vector3(0f, 1.2f, 0f),
                m_damage = damage, m_textType = type, m_hitType = by };
            victim.ApplyDamage(hit, show);
            return Scene.Texts.Count > before ? Scene.Texts[Scene.Texts.Count - 1] : null;
        }

        // Frames of 0.02 s while the victim walks sideways at 1 m/s.
        private static void Walk(Character victim, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // Time moves before the update, at 50 frames a second.
                Time.time += 0.02f;
                victim.transform.position += new Vector3(0.02f, 0f, 0f);
                Scene.Game.UpdateWorldTexts(0.02f);
            }
        }

        /// <summary>
        /// Throws unless '8' has been added to this font asset's table.
        /// </summary>
        private static float Digit(TMP_FontAsset f) => f.characterLookupTable['8'].glyph.metrics.height;

        [Fact]
        public void Loading_applies_the_patches_and_binds_the_font_setting()
        {
            // Owners holds the Harmony ids that have patched the method.
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "ApplyDamage")).Owners);
            Assert.Contains("Lanrorio's Combat Text 1.2.1 loaded", Scene.Log.ToString());
            Assert.Contains("Font = Federo-Regular.ttf",
                File.ReadAllText(Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg")));
        }

        [Fact]
        public void Waking_the_game_logs_its_values_and_fonts()
        {
            string log = Scene.Log.ToString();
            Assert.Contains("maxTextDistance=30 smallFontDistance=20 textDuration=1.5 fontSize large=16 small=8", log);
            Assert.Contains("combat text font in use: DejaVu Sans", log);
            Assert.Contains("TMP font assets loaded (2): DejaVu Sans, DejaVu Serif", log);
        }

        [Theory]
        [InlineData("Federo-Regular.ttf", "Federo-Regular", 0)]
        [InlineData("DejaVu Serif", "DejaVu Serif", 0)]
        [InlineData("", "DejaVu Sans", 0)]
        [InlineData("Nowhere", "DejaVu Sans", 1)]
        public void The_font_setting_chooses_the_font_and_sizes_it_to_the_game_digits(string setting, string font, int warnings)
        {
            Scene.Font.Value = setting;
            int logged = Scene.Log.ToString().Length;
            Hit(Victim(5f), 10f);
            TMP_Text label = Label(Hit(Victim(5f), 10f));
            Scene.Game.UpdateWorldTexts(0f);

            Assert.Equal(font, label.font.name);
            // The victim is about 5.14 m away, under the 20 m small-font distance, so the game
            // size is 16; with the game font itself the ratio is 1, giving 32.
            Assert.Equal(16f * 2f * Digit(Scene.GameFont) / Digit(label.font), label.fontSize, 3);
            // Two hits but only one warning is expected, so the missing font is reported once.
            Assert.Equal(warnings, Regex.Matches(Scene.Log.ToString().Substring(logged), "Font 'Nowhere' not found").Count);
        }

        [Fact]
        public void A_normal_enemy_number_grows_follows_its_victim_and_is_flung()
        {
            Character victim = Victim(10f);
            object text = Hit(victim, 10f);
            float size = Label(text).fontSize;
            Walk(victim, 10);
            // Subtracting the top point removes the victim's own walk and leaves only the fling.
            Vector3 early = Get<Vector3>(text, "m_worldPos") - victim.GetTopPoint();
            Walk(victim, 20);
            Vector3 late = Get<Vector3>(text, "m_worldPos") - victim.GetTopPoint();

            Assert.Equal(2f * size, Label(text).fontSize);
            // 1.5 × 0.45 = 0.675 s.
            Assert.Equal(1.5f * 0.45f, Get<float>(text, "m_duration"), 4);
            // The visible height at 10 m with a 60 degree view, times the fling at the age of the
            // frame's start: sideways 0.45 t, up 0.17 t - 0.3 t^2.
            float world = 2f * 10f * (float)Math.Tan(Math.PI / 6);
            Assert.Equal(0.45f * 0.18f * world, Math.Abs(early.x), 3);
            Assert.Equal((0.17f * 0.18f - 0.3f * 0.18f * 0.18f) * world, early.y, 3);
            // At 0.58 s, y ≈ (0.0986 − 0.1009) × 11.55 < 0; the sign of early.x lets the check
            // hold for a fling to either side.
            Assert.Equal(0.45f * 0.58f * world, late.x * Math.Sign(early.x), 3);
            Assert.True(late.y < 0f);

            // A destroyed victim's number stays where it was and keeps its size.
            Vector3 last = Get<Vector3>(text, "m_worldPos");
            // Only the Character is destroyed; Walk still moves its transform, and the number must
            // not follow.
            UnityEngine.Object.Destroy(victim);
            Walk(victim, 1);
            Assert.Equal(last, Get<Vector3>(text, "m_worldPos"));
            Assert.Equal(2f * size, Label(text).fontSize);

            Character behind = Victim(-10f);
            object back = Hit(behind, 10f);
            Walk(behind, 10);
            // A victim behind the camera gets its number at its top point, with no fling, even
            // after 0.2 s.
            Assert.Equal(behind.GetTopPoint(), Get<Vector3>(back, "m_worldPos"));
        }

        [Theory]
        [InlineData("weak", true)]
        [InlineData("bonus", true)]
        [InlineData("backstab", true)]
        [InlineData("backstab last frame", false)]
        [InlineData("staggering, player's hit", true)]
        [InlineData("staggering, enemy's hit", true)]
        [InlineData("staggering, other hit", false)]
        [InlineData("2x the average", true)]
        [InlineData("under 2x the average", false)]
        public void Crits_pop_and_keep_the_game_duration(string kind, bool crit)
        {
            // Twenty 10-damage hits first, so 20 is exactly twice the usual damage and 19.9 just
            // under it.
            for (int i = 0; i < 20; i++) Hit(Victim(5f), 10f);
            Character victim = Victim(5f);
            victim.m_staggering = kind.StartsWith("staggering");
            // The backstab is either this frame or one 0.02 s frame earlier.
            victim.m_backstabTime = kind == "backstab" ? Time.time : Time.time - 0.02f;
            var type = kind == "weak" ? DamageText.TextType.Weak
                : kind == "bonus" ? DamageText.TextType.Bonus : DamageText.TextType.Normal;
            var by = kind.EndsWith("enemy's hit") ? HitData.HitType.EnemyHit
                : kind.EndsWith("other hit") ? HitData.HitType.Undefined : HitData.HitType.PlayerHit;
            object text = Hit(victim, kind == "2x the average" ? 20f : kind == "under 2x the average" ? 19.9f : 10f, type, by);
            TMP_Text label = Label(text);
            float size = label.fontSize;

            // A crit keeps the game's 1.5 s; any other number gets 0.675 s.
            Assert.Equal(crit ? 1.5f : 1.5f * 0.45f, Get<float>(text, "m_duration"), 4);
            if (!crit) return;
            Scene.Game.UpdateWorldTexts(0f);
            // The size pops from 3× to 10.5× at 0.017 s and is back at 3× at 0.14 s.
            Assert.Equal(3f * size, label.fontSize, 3);
            Scene.Game.UpdateWorldTexts(0.017f);
            Assert.Equal(10.5f * size, label.fontSize, 3);
            Scene.Game.UpdateWorldTexts(0.123f);
            Assert.Equal(3f * size, label.fontSize, 3);
            // A crit stays at its victim's top point.
            Assert.Equal(victim.GetTopPoint(), Get<Vector3>(text, "m_worldPos"));
        }

        [Fact]
        public void Enemy_numbers_show_to_80_m_and_a_far_player_shows_none()
        {
            // At 50 m the enemy's number shows although the game limit stays 30 m, so the limit is
            // not raised for good.
            Assert.NotNull(Hit(Victim(50f), 10f));
            Assert.Equal(30f, Scene.Game.m_maxTextDistance);
            // 90 m is beyond 80 m, so the number is not shown.
            Assert.Null(Hit(Victim(90f), 10f));
            Character player = Victim(50f);
            player.m_player = true;
            // A player at 50 m keeps the game's 30 m limit.
            Assert.Null(Hit(player, 10f));
            Assert.Equal(30f, Scene.Game.m_maxTextDistance);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Player_and_tamed_numbers_and_hidden_hits_are_left_to_the_game(bool player)
        {
            // A font other than the game's, to show that these numbers ignore the setting.
            Scene.Font.Value = "Federo-Regular.ttf";
            // An enemy hit with no text is not recorded, so the next text at its point is not taken
            // for it.
            Assert.Null(Hit(Victim(7f), 10f, show: false));
            Character victim = Victim(7f);
            victim.m_player = player;
            victim.m_tamed = !player;
            object text = Hit(victim, 10f);
            Vector3 pos = Get<Vector3>(text, "m_worldPos");
            Walk(victim, 10);

            // Game font, large size 16, full 1.5 s, and no movement after 10 frames.
            Assert.Same(Scene.GameFont, Label(text).font);
            Assert.Equal(16f, Label(text).fontSize);
            Assert.Equal(1.5f, Get<float>(text, "m_duration"));
            Assert.Equal(pos, Get<Vector3>(text, "m_worldPos"));
        }
    }
}
