using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanteFen;

/// <summary>
/// Layout helpers for the shared IMGUI chrome. Widgets are positioned in two layers that
/// agree because they share the same geometry: GUI.* primitives drawn with
/// DrawX, and interaction read explicitly from the Event stream. Coordinates are
/// recomputed the same pass they are used in.
/// </summary>
internal class EvrivikLayout
{
    /// <summary>
    /// A value type: pushing copies the frame, and popping restores position and width exactly.
    /// </summary>
    private struct Frame
    {
        public float X, Y, Width;
        public bool Horizontal;
        public float RowX, RowHeight;   // only meaningful while Horizontal
    }

    private Frame _f;                       // current frame (a vertical flow, or a row inside one)
    private int _owner;
    private int _counter;
    private readonly Stack<Frame> _frames = new();
    private readonly Stack<float> _columnTops = new();
    private readonly Stack<(string key, float top)> _boxKeys = new();
    private readonly Stack<(string key, float top)> _scrollKeys = new();

    // Scroll offsets and measured content heights survive between frames, keyed by the
    // id the caller passes to BeginScroll.
    private static readonly Dictionary<string, float> ScrollOffsets = new();
    private static readonly Dictionary<string, float> ContentHeights = new();

    public float Bottom => _f.Y;   // where the flow is, after the last placed item
    public float Width => _f.Horizontal ? _f.Width - (_f.RowX - _f.X) : _f.Width;

    public void Begin(Rect area, int owner = 0)
    {
        _frames.Clear();
        _owner = owner;
        _counter = 0;
        _f = new Frame { X = area.x, Y = area.y, Width = area.width };
    }

    public void End()
    {
        if (_f.Horizontal)
            EndHorizontal();
    }

    /// <summary>
    /// Keys come from call order, so box heights, slider drag and field focus follow a widget only
    /// while the same widgets are laid out in the same order each pass; inserting one earlier
    /// shifts every later key.
    /// </summary>
    private string NextKey() => _owner + ":" + _counter++;   // stable within a frame

    private Rect Next(float width, float height)
    {
        if (_f.Horizontal)
        {
            // A negative width fills whatever is left of the row.
            var w = width < 0 ? _f.Width - (_f.RowX - _f.X) : width;
            var r = new Rect(_f.RowX, _f.Y, w, height);
            _f.RowX += w + 4f;
            _f.RowHeight = Math.Max(_f.RowHeight, height);
            return r;
        }
        var rect = new Rect(_f.X, _f.Y, width < 0 ? _f.Width : width, height);
        _f.Y += height + 4f;
        return rect;
    }

    public void Space(float height = 8f)
    {
        if (_f.Horizontal) _f.RowX += height;
        else _f.Y += height;
    }

    // ---- Containers ------------------------------------------------------

    public void BeginHorizontal()
    {
        _frames.Push(_f);
        _f.Horizontal = true;
        _f.RowX = _f.X;
        _f.RowHeight = 0f;
    }

    public void EndHorizontal()
    {
        // Read before the pop, which replaces the whole frame.
        var rowHeight = _f.RowHeight;
        _f = _frames.Pop();
        _f.Y += rowHeight + 4f;
    }

    public void BeginColumn(float width = -1f)
    {
        // Position comes from RowX, so a column belongs inside a horizontal row. A negative width
        // takes the rest of that row.
        var w = width < 0 ? _f.Width - (_f.RowX - _f.X) : width;
        _frames.Push(_f);
        _columnTops.Push(_f.Y);
        _f = new Frame { X = _f.RowX, Y = _f.Y, Width = w };
    }

    public void EndColumn()
    {
        // Column height feeds the row height, so EndHorizontal drops below the tallest column.
        // Example: a column from Y 100 to 160 adds 60.
        var columnHeight = _f.Y - _columnTops.Pop();
        var columnWidth = _f.Width;
        _f = _frames.Pop();
        _f.RowX += columnWidth + 4f;
        _f.RowHeight = Math.Max(_f.RowHeight, columnHeight);
    }

    // ---- Boxes -------------------------------------------------------------

    private static readonly Dictionary<string, float> BoxHeights = new();

    public void BeginBox()
    {
        var key = NextKey();
        // On the first pass nothing is measured yet, so no background is drawn; the box appears
        // from the next pass, once EndBox has stored its height.
        BoxHeights.TryGetValue(key, out var measured);
        var pad = EvrivikGui.Themed ? 10f : 6f;
        var headerPad = EvrivikGui.Themed ? 8f : 4f;

        // Draw first with the height measured last frame, then lay the contents over it.
        if (measured > 0)
        {
            if (EvrivikGui.Themed)
                EvrivikGui.DrawSection(new Rect(_f.X, _f.Y, _f.Width, measured));
            else
                GUI.Box(new Rect(_f.X, _f.Y, _f.Width, measured), "");
        }
        _frames.Push(_f);
        _f.X += pad;
        _f.Width -= 2f * pad;
        _f.Y += headerPad;
        _boxKeys.Push((key, _f.Y - headerPad));
    }

    public void EndBox()
    {
        var (key, boxTop) = _boxKeys.Pop();
        var contentBottom = _f.Y + (EvrivikGui.Themed ? 4f : 0f);
        _f = _frames.Pop();
        // Height runs from the outer top, before the header pad. Example, themed: top 100, flow
        // ends at 180, so contentBottom is 184, the stored height is 86, and the flow resumes at
        // 190.
        BoxHeights[key] = contentBottom - boxTop + 2f;
        // Next item starts 2 px below the box, plus the usual 4 px gap.
        _f.Y = contentBottom + 2f + 4f;
    }

    // ---- Widgets -----------------------------------------------------------

    public void Label(string text, float width = -1f)
    {
        // Wrapping labels keep their full height so a long line is not clipped.
        var height = text.Contains("\n") ? EvrivikGui.TextHeight(text) : EvrivikGui.Row;
        GUI.Label(Next(width, height), text, EvrivikGui.Label);
    }

    public void Header(string text, string hint = null)
    {
        GUI.Label(Next(-1f, 28f), $"<size=17><b>{text}</b></size>", EvrivikGui.Label);
        if (hint != null)
            Label($"<color=#{(EvrivikGui.Themed ? "AEB8C8" : "999999")}>{hint}</color>");
    }

    private bool Clicked(Rect rect)
    {
        if (!GUI.enabled)
            return false;
        var e = Event.current;
        if (e == null || e.type != EventType.MouseDown || !EvrivikGui.Contains(rect, e.mousePosition))
            return false;
        EvrivikGui.NoteClick(_owner, e.mousePosition);
        // Consuming the event keeps widgets handled later in the same pass from reacting to the
        // same press.
        EvrivikGui.Use(e);
        return true;
    }

    /// <summary>A raw area in the flow; pair it with AreaClick for area-local clicks.</summary>
    public Rect Area(float width, float height) => Next(width, height);

    /// <summary>True if a MouseDown landed inside rect; <paramref name="local"/> is relative
    /// to the rect’s origin and <paramref name="button"/> is the mouse button pressed.</summary>
    public bool AreaClick(Rect rect, out Vector2 local, out int button)
    {
        local = Vector2.zero;
        button = -1;
        if (!GUI.enabled)
            return false;
        var e = Event.current;
        if (e == null || e.type != EventType.MouseDown || !EvrivikGui.Contains(rect, e.mousePosition))
            return false;
        local = new Vector2(e.mousePosition.x - rect.x, e.mousePosition.y - rect.y);
        // If the button cannot be read, the press counts as the left button (0).
        try { button = e.button; } catch (Exception) { button = 0; }
        EvrivikGui.NoteClick(_owner, e.mousePosition);
        EvrivikGui.Use(e);
        return true;
    }

    public bool Button(string text, float width = -1f, float height = 0f)
    {
        if (height <= 0) height = EvrivikGui.Row;
        var r = Next(width, height);
        var clicked = Clicked(r);
        EvrivikGui.DrawButton(r, text, false);
        return clicked;
    }

    public bool Toggle(bool value, string text, float width = -1f)
    {
        var r = Next(width, EvrivikGui.Row);
        if (Clicked(r)) value = !value;
        EvrivikGui.DrawCheck(r, text, value);
        return value;
    }

    public bool ToggleButton(bool value, string text, float width = -1f, float height = 0f)
    {
        if (height <= 0) height = EvrivikGui.Row;
        var r = Next(width, height);
        if (Clicked(r)) value = !value;
        EvrivikGui.DrawButton(r, text, value);
        return value;
    }

    /// <summary>A horizontal strip of mutually exclusive buttons; returns the selected index.</summary>
    public int Toolbar(int selected, string[] labels, float width = -1f, float height = 0f)
    {
        if (height <= 0) height = EvrivikGui.Row;
        // The 4 px gaps come out before splitting. Example: 300 wide, 3 labels gives 292 / 3,
        // about 97.3 each.
        var totalWidth = (width < 0 ? Width : width) - 4f * (labels.Length - 1);
        var itemWidth = totalWidth / labels.Length;
        // Inside an existing row the buttons join it; otherwise the toolbar opens and closes its
        // own row.
        var inRow = _f.Horizontal;
        if (!inRow) BeginHorizontal();
        for (int i = 0; i < labels.Length; i++)
        {
            var r = Next(itemWidth, height);
            if (Clicked(r)) selected = i;
            EvrivikGui.DrawButton(r, labels[i], i == selected);
        }
        if (!inRow) EndHorizontal();
        return selected;
    }

    /// <summary>
    /// Static, so at most one slider is dragged at a time across every layout; the owner in the key
    /// tells layouts apart.
    /// </summary>
    private static string _activeSlider;

    public float Slider(float value, float min, float max, float width = -1f)
    {
        var key = NextKey();
        var full = Next(width, EvrivikGui.Row);
        var track = new Rect(full.x, full.y + full.height / 2f - 3f, full.width, 6f);
        // When max is not above min the knob sits at the left.
        var t = max > min ? Mathf.Clamp01((value - min) / (max - min)) : 0f;
        // The knob is 12 px wide and travels track.width - 12, so it stays inside the track at t =
        // 1.
        var knob = new Rect(track.x + t * (track.width - 12f), full.y + 2f, 12f, full.height - 4f);
        if (EvrivikGui.Themed) { EvrivikGui.DrawField(track, false); EvrivikGui.DrawButton(knob, "", _activeSlider == key); }
        else { GUI.Box(track, ""); GUI.Box(knob, ""); }

        var e = Event.current;
        // A press anywhere in the row grabs the slider, and MouseDown is also handled below, so
        // the value jumps to the pointer on that press.
        if (e.type == EventType.MouseDown && EvrivikGui.Contains(full, e.mousePosition)) { _activeSlider = key; EvrivikGui.Use(e); }
        else if (e.type == EventType.MouseUp && _activeSlider == key) { _activeSlider = null; EvrivikGui.Use(e); }
        if (_activeSlider == key && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown || e.type == EventType.MouseMove))
        {
            // Pointer x maps over the full track width. Example: track at x 10, width 200, pointer
            // at 110 gives 0.5. The Max keeps a zero-width track from dividing by zero.
            var f = Mathf.Clamp01((e.mousePosition.x - track.x) / Math.Max(1f, track.width));
            value = min + f * (max - min);
        }
        return value;
    }

    // ---- Text input ------------------------------------------------------

    private static string _focusedField;

    /// <summary>One-line text field. Click to focus; printable input, backspace and Enter.</summary>
    public string TextField(string value, int maxLength, float width = -1f)
    {
        var key = NextKey();
        var r = Next(width, EvrivikGui.Row);
        var focused = _focusedField == key;
        var e = Event.current;

        // A press elsewhere drops focus but is not consumed, so the widget under the pointer still
        // receives it.
        if (e.type == EventType.MouseDown)
        {
            if (EvrivikGui.Contains(r, e.mousePosition)) { _focusedField = key; focused = true; EvrivikGui.Use(e); }
            else if (focused) { _focusedField = null; focused = false; }
        }
        value = value ?? "";
        if (focused && e.type == EventType.KeyDown)
        {
            if (e.keyCode == KeyCode.Backspace) { if (value.Length > 0) value = value.Substring(0, value.Length - 1); EvrivikGui.Use(e); }
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Escape) { _focusedField = null; EvrivikGui.Use(e); }
            else if (e.character != '\0' && !char.IsControl(e.character))
            {
                // Input past maxLength is still consumed, so it does not reach hotkeys.
                if (value.Length < maxLength) value += e.character;
                EvrivikGui.Use(e);
            }
        }

        var caret = focused && (Time.realtimeSinceStartup % 1f) < 0.5f;
        if (EvrivikGui.Themed) EvrivikGui.DrawField(r, focused);
        else GUI.Box(r, "");
        GUI.Label(new Rect(r.x + 6f, r.y, r.width - 12f, r.height), value + (caret ? "|" : ""), EvrivikGui.Label);
        return value;
    }

    /// <summary>True while a text field has keyboard focus, so hotkeys step aside.</summary>
    public static bool IsTyping => _focusedField != null;

    // ---- Scrolling -------------------------------------------------------

    /// <summary>Opens a clipped, scrollable region of a fixed height. The wheel scrolls while
    /// the pointer is over it. <paramref name="id"/> keeps the offset while the panel redraws.</summary>
    public void BeginScroll(float height, string id = null)
    {
        // Without an id the offset is keyed by call order, like a box.
        var key = id ?? NextKey();
        var outer = Next(-1f, height);
        var scrollbar = 8f;  // room for the thumb at the right edge

        ScrollOffsets.TryGetValue(key, out var offset);
        ContentHeights.TryGetValue(key, out var content);
        var e = Event.current;
        if (e.type == EventType.ScrollWheel && EvrivikGui.Contains(outer, e.mousePosition))
        {
            offset += e.delta.y * 20f;
            EvrivikGui.Use(e);
        }
        // Uses the height measured on the previous pass; with none yet it is 0, so the offset
        // clamps to 0.
        var maxOffset = Math.Max(0f, content - height);
        offset = Mathf.Clamp(offset, 0f, maxOffset);
        ScrollOffsets[key] = offset;

        if (content > height)  // a thumb showing how far along it is
        {
            // Thumb size is the visible fraction of the track, at least 20 px. Example: height
            // 200, content 800 gives 50.
            var thumbHeight = Math.Max(20f, height * height / content);
            var thumbY = outer.y + (height - thumbHeight) * (offset / (content - height));
            GUI.Box(new Rect(outer.x + outer.width - 6f, thumbY, 6f, thumbHeight), "", EvrivikGui.ScrollThumb);
        }

        // The group clips and makes coordinates local to it, which is why the inner frame starts
        // at X = 0.
        GUI.BeginGroup(new Rect(outer.x, outer.y, outer.width - scrollbar, height));
        _frames.Push(_f);
        _scrollKeys.Push((key, height));
        // Starting the flow at -offset shifts the content up by the scrolled amount.
        _f = new Frame { X = 0f, Y = -offset, Width = outer.width - scrollbar };
    }

    public void EndScroll()
    {
        var key = _scrollKeys.Pop().key;
        ScrollOffsets.TryGetValue(key, out var offset);
        // Adding the offset back gives the height from the group's top, including the last item's
        // trailing 4 px gap. Example: offset 100, flow ending at 500 gives 600.
        ContentHeights[key] = _f.Y + offset;   // content measured in unscrolled coordinates
        GUI.EndGroup();
        _f = _frames.Pop();
    }
}
