using LanteFen;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValleVia;

/// <summary>Le composant du plug-in : suivi à chaque image, pastilles et fenêtre des succès.</summary>
internal class AchievementsBehaviour : MonoBehaviour
{
    private const float Width = 640, Height = 720;

    private bool _open;
    private int _page;
    private readonly EvrivikLayout _ui = new();

    /// <summary>Constructeur exigé par Il2CppInterop pour une classe injectée.</summary>
    public AchievementsBehaviour(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        Tracker.Update();
        if (!EvrivikLayout.IsTyping && Keyboard.current[Plugin.WindowKey.Value].wasPressedThisFrame)
            _open = !_open;
    }

    private void OnGUI()
    {
        Toasts.OnGUI();
        if (!_open) return;

        var rect = new Rect((Screen.width - Width) / 2, (Screen.height - Height) / 2, Width, Height);
        if (EvrivikGui.Themed) EvrivikGui.DrawSection(rect);
        else GUI.Box(rect, "");
        _ui.Begin(new Rect(rect.x + 16, rect.y + 12, Width - 32, Height - 24));
        _ui.Header(Lang.Pick("Succès", "Achievements") + $"  {Catalog.All.Count(a => a.Unlocked)} / {Catalog.All.Count}");
        _page = _ui.Toolbar(_page, [Lang.Pick("Succès", "Achievements"), "Stats"]);
        _ui.BeginScroll(rect.y + Height - 12 - _ui.Bottom, "succes." + _page);
        if (_page == 0) DrawAchievements();
        else Stats.Draw(_ui);
        _ui.EndScroll();
        _ui.End();
    }

    /// <summary>Les succès visibles sous leurs sections, un encadré chacun</summary>
    private void DrawAchievements()
    {
        string section = null;
        foreach (Achievement a in Catalog.Visible)
        {
            if (a.Section != section)
            {
                section = a.Section;
                _ui.Header(section);
            }
            // A hidden achievement is masked until it is unlocked.
            bool masked = a.Hidden && !a.Unlocked;
            _ui.BeginBox();
            _ui.Label("<b>" + (masked ? "???" : a.Name) + "</b>");
            if (!masked) _ui.Label(a.Description);
            _ui.Label(Ui.Muted(State(a)));
            _ui.EndBox();
        }
    }

    /// <summary>
    /// A challenge shows its level and its value against the next milestone; a one-shot, its unlock
    /// date, else its progress.
    /// </summary>
    private static string State(Achievement a)
    {
        if (a.IsChallenge)
            return Lang.Pick("Niveau ", "Level ") + Ui.Roman(a.Level) + " / " + Ui.Roman(a.MaxLevel)
                   + "  ·  " + a.Display(a.Value) + " / " + a.Display(a.Threshold(a.Level));
        if (Store.Profile.unlocked.TryGetValue(a.Id, out var date))
            return Lang.Pick("Débloqué le ", "Unlocked on ") + date;
        if (a.Progress == null) return Lang.Pick("Verrouillé", "Locked");
        var (value, target) = a.Progress(Store.Profile);
        return Achievement.Format(value) + " / " + Achievement.Format(target);
    }
}
