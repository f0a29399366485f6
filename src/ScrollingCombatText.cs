/*
 * Collects floating combat-text entries for the Unit on the same GameObject, coloured red when
 * that unit belongs to the local player and green otherwise. Each entry stores an expiry time
 * maxTime seconds ahead and a horizontal offset taken from xShift, which Update swings back and
 * forth. Start disables the component, and OnGUI disables it again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ScrollingCombatText : MonoBehaviour
{
    private struct DamageText
    {
        public string text;
        public Color color;
        public float scrollTime;
        public float alpha;
        public Vector2 position;

        public DamageText(string _text, Color _color, float _scrollTime, int xPos)
        {
            this.text = _text;
            this.color = _color;
            this.scrollTime = _scrollTime;
            this.alpha = 1f;

            this.position = new Vector2(xPos, 0);
        }

        public void Update()
        {
            // Seconds left before scrollTime. For example, 0.5 s after AddText there are 1.5 s
            // left, so alpha is 0.75 and y drops by 1.5 * 15 = 22.5. Because DamageText is a
            // struct, this changes only the copy it is called on.
            float lerpMultiplier = scrollTime - Time.time;
            position.y -= lerpMultiplier * velocity;
            alpha = lerpMultiplier / maxTime;
            color.a = alpha;
        }
    }

    private Unit unit;

    private static float velocity = 15;
    private static float maxTime = 2;
    private int xShift;

    private List<DamageText> damageTexts = new List<DamageText>();

    private GUIStyle style = new GUIStyle();

    void Start()
    {
        enabled = false;
        unit = GetComponent<Unit>();
        style.fontSize = 20;
    }

    public void AddText(string text)
    {
        // Unity's object test returns early when Start found no Unit, when Start has not run yet,
        // or when the unit was destroyed.
        if (!unit)
            return;
        Color c;
        if (unit.state.player == GameLogic.instance.localPlayer)
            c = Color.red;
        else
            c = Color.green;
        var text2 = new DamageText(text, c, Time.time + maxTime, xShift);
        damageTexts.Add(text2);
    }

    public void Update()
    {
        // Frames 0 to 14 of each 30-frame cycle add 5 and frames 15 to 29 subtract 5, so xShift
        // climbs from 0 to 75 and back, spreading new texts sideways.
        xShift += (Time.frameCount % 30) < 15 ? 5 : -5;
    }

    public void OnGUI()
    {
        enabled = false;
    }
}
