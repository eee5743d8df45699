// Plain stand-in for the game's damage and its floating combat text: only the members that the
// plug-in patches and reads, and the game's part under them. It is not the game.
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Weak, Bonus }

    public static DamageText instance;

    public float m_maxTextDistance = 30f;
    public float m_smallFontDistance = 20f;
    public float m_textDuration = 1.5f;
    public float m_largeFontSize = 16f;
    public float m_smallFontSize = 8f;
    // The label that every world text is made like.
    public GameObject m_worldTextBase;

    private class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public TMP_Text m_textField;
        public float m_timer;
        public float m_duration;
    }

    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public void Awake() => instance = this;

    public void AddInworldText(TextType type, Vector3 pos, float distance, string text)
    {
        TMP_Text look = m_worldTextBase.GetComponent<TMP_Text>();
        TMP_Text label = new GameObject("WorldText").AddComponent<TMP_Text>();
        label.font = look.font;
        label.fontSharedMaterial = look.fontSharedMaterial;
        label.fontSize = distance > m_smallFontDistance ? m_smallFontSize : m_largeFontSize;
        label.text = text;
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_textField = label, m_duration = m_textDuration });
    }

    // Ages every text by dt, and removes those whose life is over.
    public void UpdateWorldTexts(float dt)
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance t = m_worldTexts[i];
            t.m_timer += dt;
            if (t.m_timer < t.m_duration) continue;
            Destroy(t.m_textField.gameObject);
            m_worldTexts.RemoveAt(i);
        }
    }
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit }

    public Vector3 m_point;
    public HitType m_hitType;
    public float m_damage;
    // How the game shows this hit's number.
    public DamageText.TextType m_textType;
}

public class Character : MonoBehaviour
{
    public float m_backstabTime = -1f;
    public bool m_player;
    public bool m_tamed;
    public bool m_staggering;

    public bool IsPlayer() => m_player;
    public bool IsTamed() => m_tamed;
    public bool IsStaggering() => m_staggering;

    public Vector3 GetTopPoint() => transform.position + new Vector3(0f, 2f, 0f);

    // Shows the hit's damage where it struck, when the camera is within reach of it.
    public void ApplyDamage(HitData hit, bool showDamageText)
    {
        DamageText dt = DamageText.instance;
        Camera cam = Camera.main;
        if (!showDamageText || dt == null || cam == null) return;
        float distance = Vector3.Distance(cam.transform.position, hit.m_point);
        if (distance > dt.m_maxTextDistance) return;
        dt.AddInworldText(hit.m_textType, hit.m_point, distance, hit.m_damage.ToString(CultureInfo.InvariantCulture));
    }
}
