/*
 * Builds the stats page from profile counters and the current game record, grouping label and
 * value pairs into titled, boxed sections. Every value is read at draw time, so the page shows
 * whatever Store holds at that moment.
 */
using System.Linq;
using LanteFen;

namespace ValleVia;

/// Page « Stats » : un récapitulatif des compteurs du profil.
internal static class Stats
{
    /// <summary>
    /// Counters missing from the profile read as 0 through Profile.Get, so a fresh profile shows
    /// zeros rather than failing.
    /// </summary>
    public static void Draw(EvrivikLayout ui)
    {
        Profile p = Store.Profile;
        GameRecord game = Store.Game;

        Section(ui, Lang.Pick("Temps", "Time"),
            (Lang.Pick("Temps de jeu total", "Total play time"), Achievement.Duration(p.Get("seconds"))),
            (Lang.Pick("Partie en cours", "Current game"),
                Achievement.Clock(game.seconds) + (game.valid ? "" : Ui.Muted(Lang.Pick("  (suivie en cours de route : pas de record)", "  (joined mid-game: no record)")))),
            (Lang.Pick("Meilleur palier 1", "Best tier 1"), Achievement.Clock(p.Get("best.tier1"))),
            (Lang.Pick("Meilleure démo", "Best demo"), Achievement.Clock(p.Get("best.demo"))));

        // The ore total is not a stored counter; it is the sum of each "mined.<type>" counter over
        // Catalog.Ores, so it always matches the per-ore line below.
        long oresTotal = Catalog.Ores.Sum(o => p.Get("mined." + o.type));
        Section(ui, Lang.Pick("Minage", "Mining"),
            (Lang.Pick("Blocs cassés", "Blocks broken"), Achievement.Format(p.Get("blocks"))),
            (Lang.Pick("Minerais minés", "Ores mined"), Achievement.Format(oresTotal)),
            (Lang.Pick("Record de blocs en une run", "Most blocks in a run"), Achievement.Format(p.Get("best.blocks"))),
            (Lang.Pick("Record de diamants en une run", "Most diamonds in a run"), Achievement.Format(p.Get("best.diamonds"))));
        ui.Label(Ui.Muted(string.Join("  ·  ", Catalog.Ores.Select(o => Lang.Pick(o.fr, o.en) + " " + Achievement.Format(p.Get("mined." + o.type))))), -1f);

        Section(ui, Lang.Pick("Parties et runs", "Games and runs"),
            (Lang.Pick("Démos terminées", "Demos finished"), Achievement.Format(p.Get("demos"))),
            (Lang.Pick("Paliers validés", "Tiers cleared"), Achievement.Format(p.Get("tiers"))),
            (Lang.Pick("Runs terminées", "Runs finished"), Achievement.Format(p.Get("runs"))),
            (Lang.Pick("Meilleur score en une run", "Best run score"), Achievement.Format(p.Get("best.score"))),
            (Lang.Pick("Points convertis", "Points converted"), Achievement.Format(p.Get("points"))),
            (Lang.Pick("Niveau max en une run", "Highest run level"), Achievement.Format(p.Get("best.level"))),
            (Lang.Pick("Niveaux gagnés", "Levels gained"), Achievement.Format(p.Get("levels"))));

        Section(ui, Lang.Pick("Perks et Computer", "Perks and Computer"),
            (Lang.Pick("Perks choisies", "Perks picked"), Achievement.Format(p.Get("perks"))),
            (Lang.Pick("dont légendaires", "of which legendary"), Achievement.Format(p.Get("perks.legendary"))),
            (Lang.Pick("Améliorations achetées", "Upgrades bought"), Achievement.Format(p.Get("upgrades"))));

        // Rows come from Catalog.Buildings, with plural names capitalized and counts read from
        // "built.<type>"; ToArray turns them into the params array that Section expects.
        Section(ui, Lang.Pick("Bâtiments posés", "Buildings placed"),
            Catalog.Buildings.Select(b => (Capital(Lang.Pick(b.plFr, b.plEn)), Achievement.Format(p.Get("built." + b.type)))).ToArray());
    }

    /// <summary>
    /// Uppercases only the first character, so "foreuses" becomes "Foreuses"; an empty string is
    /// returned unchanged, so s[0] is never read on it.
    /// </summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    /// <summary>
    /// Each row puts its label at 55% of ui.Width with the bold value after it; BeginBox and
    /// EndBox, like each BeginHorizontal and EndHorizontal, are called in matching pairs.
    /// </summary>
    private static void Section(EvrivikLayout ui, string title, params (string, string)[] rows)
    {
        ui.Space(4f);
        ui.Header(title, null);
        ui.BeginBox();
        foreach ((string label, string value) in rows)
        {
            ui.BeginHorizontal();
            ui.Label(label, ui.Width * 0.55f);
            ui.Label("<b>" + value + "</b>", -1f);
            ui.EndHorizontal();
        }
        ui.EndBox();
    }
}
