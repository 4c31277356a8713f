using UnityEngine;

namespace LanteFen;

/// <summary>
/// The shared IMGUI chrome: styles, hit tests and the themed drawing of sections, frames, buttons,
/// checks and fields. The theme tints one white texture with GUI.color; until that texture can be
/// made, Themed is false and callers draw plain GUI boxes.
/// </summary>
internal static class EvrivikGui
{
    public const float Row = 24f;
    private const float LineHeight = 18f;

    private static readonly Color Panel = new(0.10f, 0.12f, 0.16f, 0.92f);
    private static readonly Color Raised = new(0.20f, 0.24f, 0.30f);
    private static readonly Color Accent = new(0.95f, 0.62f, 0.20f);
    private static readonly Color Edge = new(0.35f, 0.40f, 0.48f);

    private static Texture2D _white;
    private static GUIStyle _label, _centered, _thumb;

    public static GUIStyle Label => _label ??= new GUIStyle { richText = true, wordWrap = true, fontSize = 14, alignment = TextAnchor.MiddleLeft };
    public static GUIStyle ScrollThumb => _thumb ??= new GUIStyle { normal = { background = Themed ? _white : null } };
    private static GUIStyle Centered => _centered ??= BoxStyle(14, TextAnchor.MiddleCenter);

    /// <summary>Dernier clic pris par un widget : son propriétaire et sa position.</summary>
    public static int ClickOwner;
    public static Vector2 ClickPoint;

    public static bool Themed
    {
        get
        {
            if (_white != null) return true;
            try
            {
                var texture = new Texture2D(1, 1);
                texture.SetPixel(0, 0, Color.white);
                texture.Apply();
                _white = texture;
            }
            catch (Exception) { }
            return _white != null;
        }
    }

    public static GUIStyle BoxStyle(int fontSize, TextAnchor anchor)
        => new() { richText = true, wordWrap = true, fontSize = fontSize, alignment = anchor };

    /// <summary>Height of a text of several lines, e.g. three lines give 3 * 18 + 6 = 60.</summary>
    public static float TextHeight(string text) => text.Split('\n').Length * LineHeight + 6f;

    public static bool Contains(Rect rect, Vector2 point)
        => point.x >= rect.x && point.x < rect.x + rect.width && point.y >= rect.y && point.y < rect.y + rect.height;

    public static void Use(Event e) => e.Use();

    public static void NoteClick(int owner, Vector2 point)
    {
        ClickOwner = owner;
        ClickPoint = point;
    }

    public static void DrawSection(Rect rect)
    {
        Fill(rect, Panel);
        DrawFrame(rect, false);
    }

    /// <summary>A 2 px border, in the accent colour when highlighted.</summary>
    public static void DrawFrame(Rect rect, bool highlighted)
    {
        if (!Themed) return;
        var c = highlighted ? Accent : Edge;
        Fill(new Rect(rect.x, rect.y, rect.width, 2f), c);
        Fill(new Rect(rect.x, rect.y + rect.height - 2f, rect.width, 2f), c);
        Fill(new Rect(rect.x, rect.y, 2f, rect.height), c);
        Fill(new Rect(rect.x + rect.width - 2f, rect.y, 2f, rect.height), c);
    }

    public static void DrawButton(Rect rect, string text, bool on)
    {
        if (Themed) { Fill(rect, on ? Accent : Raised); DrawFrame(rect, on); }
        else GUI.Box(rect, "");
        GUI.Label(rect, text, Centered);
    }

    public static void DrawCheck(Rect rect, string text, bool on)
    {
        var box = new Rect(rect.x, rect.y + (rect.height - 16f) / 2f, 16f, 16f);
        DrawField(box, on);
        if (on && Themed) Fill(new Rect(box.x + 4f, box.y + 4f, 8f, 8f), Accent);
        GUI.Label(new Rect(rect.x + 22f, rect.y, rect.width - 22f, rect.height), text, Label);
    }

    public static void DrawField(Rect rect, bool focused)
    {
        if (!Themed) { GUI.Box(rect, ""); return; }
        Fill(rect, Panel);
        DrawFrame(rect, focused);
    }

    /// <summary>Tints the white texture; the current GUI.color's alpha fades it too.</summary>
    private static void Fill(Rect rect, Color color)
    {
        var old = GUI.color;
        GUI.color = new Color(color.r, color.g, color.b, color.a * old.a);
        GUI.DrawTexture(rect, _white);
        GUI.color = old;
    }
}
