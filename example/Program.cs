// Does the host's part for the plug-in, as BepInEx and the game would: loads it, wakes the game's
// combat text and plays the hits given as arguments, each who:damage[:type[:distance]], one every
// 0.1 s of game time, printing the live texts every 0.05 s until the last is gone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using CaltaRex;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

string[] kinds = { "enemy", "staggered", "backstabbed", "tamed", "player" };
new GameObject("Main Camera").AddComponent<Camera>();
TMP_FontAsset gameFont = LoadFont("DejaVuSans");
LoadFont("DejaVuSerif");
new GameObject("BepInEx").AddComponent<Plugin>();
var look = new GameObject("WorldText").AddComponent<TMP_Text>();
look.font = gameFont;
var world = new GameObject("DamageText");
world.SetActive(false);
DamageText game = world.AddComponent<DamageText>();
game.m_worldTextBase = look.gameObject;
world.SetActive(true);
var texts = (IList)AccessTools.Field(typeof(DamageText), "m_worldTexts").GetValue(game);

var victims = new List<Character>();
int next = 0;
float nextPrint = 0f;
for (int frame = 0; next < args.Length || texts.Count > 0; frame++)
{
    Time.time = frame * 0.02f;
    foreach (Character v in victims) v.transform.position += new Vector3(0.02f, 0f, 0f);
    if (frame % 5 == 0) while (next < args.Length && !Play(args[next++])) { }
    game.UpdateWorldTexts(0.02f);
    if (Time.time < nextPrint - 0.001f) continue;
    nextPrint += 0.05f;
    foreach (object text in texts)
    {
        var label = Field<TMP_Text>(text, "m_textField");
        Console.WriteLine($"{Time.time:F2}s  {label.text,6}  {label.font.name,-16} size {label.fontSize,6:F2}  " +
                          $"at {Field<Vector3>(text, "m_worldPos")}  {Field<float>(text, "m_duration") - Field<float>(text, "m_timer"):F2}s left");
    }
}

// A player's hit at the chest of a new victim straight ahead; false when the argument does not parse.
bool Play(string arg)
{
    string[] p = arg.Split(':');
    if (p.Length < 2 || p.Length > 4 || Array.IndexOf(kinds, p[0]) < 0
        || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float damage)
        || !Enum.TryParse(p.Length > 2 ? p[2] : "Normal", out DamageText.TextType type)
        || !float.TryParse(p.Length > 3 ? p[3] : "10", NumberStyles.Float, CultureInfo.InvariantCulture, out float distance))
    {
        Console.WriteLine($"skipped '{arg}': not who:damage[:type[:distance]], who one of {string.Join(", ", kinds)}");
        return false;
    }
    var victim = new GameObject(p[0]).AddComponent<Character>();
    victim.transform.position = new Vector3(0f, 0f, distance);
    victim.m_staggering = p[0] == "staggered";
    victim.m_tamed = p[0] == "tamed";
    victim.m_player = p[0] == "player";
    if (p[0] == "backstabbed") victim.m_backstabTime = Time.time;
    victims.Add(victim);
    Console.WriteLine($"{Time.time:F2}s  hit {arg}");
    victim.ApplyDamage(new HitData { m_point = victim.transform.position + new Vector3(0f, 1.2f, 0f),
        m_damage = damage, m_textType = type, m_hitType = HitData.HitType.PlayerHit }, true);
    return true;
}

static T Field<T>(object text, string name) => (T)AccessTools.Field(text.GetType(), name).GetValue(text);

static TMP_FontAsset LoadFont(string file) => TMP_FontAsset.CreateFontAsset(
    $"/usr/share/fonts/truetype/dejavu/{file}.ttf", 0, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024);
