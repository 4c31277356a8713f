/*
 * Shows unlock notifications one at a time from a first-in, first-out queue. Show enqueues an
 * achievement and its level. OnGUI is called on every GUI event and moves to the next entry when
 * none is showing or the current one has been up longer than Duration. A sound plays once per
 * entry, and the box fades in and out over Fade seconds at each end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValleVia;

/// <summary>Pastille de déblocage</summary>
internal static class Toasts
{
    /// <summary>File d'attente</summary>
    private static readonly Queue<(Achievement achievement, int level)> Pending = new();

    /// <summary>Affichage en cours</summary>
    private static (Achievement achievement, int level) _current;
    /// <summary>
    /// Unscaled time at which the current entry started, so pausing or a time scale change does not
    /// stretch the display.
    /// </summary>
    private static float _shownAt;
    private static GUIStyle _style;
    private const float Duration = 4.5f;
    private const float Fade = 0.3f;
    private const float Width = 480, Height = 86;

    /// <summary>Ajoute un déblocage</summary>
    public static void Show(Achievement a, int level) => Pending.Enqueue((a, level));

    // ----- Affichage -----

    /// <summary>Affiche la pastille en cours</summary>
    public static void OnGUI()
    {
        // An entry expires after Duration seconds of real time, even if it was never drawn.
        if (_current.achievement == null || Time.unscaledTime - _shownAt > Duration)
        {
            // The default tuple has a null achievement, so an empty queue clears the display and
            // returns just below.
            _current = Pending.Count > 0 ? Pending.Dequeue() : default;
            if (_current.achievement == null) return;
            _shownAt = Time.unscaledTime;
            LanteFen.Safe.Run("Son du succès", () => AudioManager.Play("ACCEPT", AudioManager.MixerTarget.Sound, 0.35f, 1.2f));
        }
        // Entries still advance and the sound still plays when the option hides the box, so the
        // queue keeps draining.
        if (!Plugin.ShowToasts.Value) return;

        float age = Time.unscaledTime - _shownAt;
        // Fades in over the first 0.3 s and out over the last 0.3 s. For example, at age 0.15 this
        // gives min(0.5, 14.5) = 0.5. At age 2 both terms exceed 1 and clamp to fully opaque.
        float alpha = Mathf.Clamp01(Math.Min(age / Fade, (Duration - age) / Fade));
        // Built on the first draw and reused after that.
        _style ??= LanteFen.EvrivikGui.BoxStyle(14, TextAnchor.MiddleCenter);
        Achievement a = _current.achievement;
        string kind = a.IsChallenge
            ? LanteFen.Lang.Pick("DÉFI · NIVEAU " + Ui.Roman(_current.level), "CHALLENGE · LEVEL " + Ui.Roman(_current.level))
            : LanteFen.Lang.Pick("SUCCÈS DÉBLOQUÉ", "ACHIEVEMENT UNLOCKED");
        // Challenges show the description for the level that was reached.
        string desc = a.IsChallenge ? a.DescriptionAt(_current.level) : a.Description;
        // Centred horizontally, 70 px below the top of the screen.
        var rect = new Rect((Screen.width - Width) / 2, 70, Width, Height);

        // The tint is restored afterwards so that GUI drawn later is not faded.
        var oldColor = GUI.color;
        GUI.color = new Color(1, 1, 1, alpha);
        GUI.Box(rect,
            "<size=12><color=#AEB8C8>" + kind + "</color></size>\n" +
            "<size=19><b>" + a.Name + "</b></size>\n" + desc, _style);
        LanteFen.EvrivikGui.DrawFrame(rect, true);
        GUI.color = oldColor;
    }
}
