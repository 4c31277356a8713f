/*
 * Builds a fixed list of Achievement records with French and English names, descriptions and
 * section titles, in its static constructor. Section sets the domain, section titles and
 * availability predicate that every following Success or Challenge call copies into its record, so
 * each call must come after the Section it belongs to. Success records hold a boolean condition
 * and an optional (current, target) progress over a Profile. Challenge records hold a counter and
 * an ascending threshold list. Profile counters are read by string keys built from the static
 * tables, such as "mined." followed by the ore type name.
 */
namespace ValleVia;

// Le catalogue des succès, figé pour la session. Libellés FR/EN.
internal static class Catalog
{
    /// <summary>
    /// Filled only by the static constructor; records are in the order of the Success and Challenge
    /// calls.
    /// </summary>
    public static readonly List<Achievement> All = [];

    /// <summary>
    /// An unlocked achievement stays visible even when its section's availability predicate now
    /// returns false.
    /// </summary>
    public static IEnumerable<Achievement> Visible
        => All.Where(a => a.Unlocked || a.Available());

    /// <summary>
    /// Lets a threshold list be written inline as one argument.
    /// </summary>
    static long[] Steps(params long[] steps) => steps;

    /// <summary>
    /// Current-section state written by Section and read by Success and Challenge.
    /// </summary>
    static string _sectionFr = "", _sectionEn = "";
    static Domain _domain;
    /// <summary>
    /// Defaults to always available, so a record added before any Section is still available.
    /// </summary>
    static Func<bool> _available = () => true;

    static void Section(Domain domain, string fr, string en, Func<bool>? available = null)
    {
        _domain = domain;
        _sectionFr = fr;
        _sectionEn = en;
        // A null predicate becomes always-available. Each record keeps the delegate itself, so
        // availability is evaluated again on every Available() call.
        _available = available ?? (() => true);
    }

    /// <summary>
    /// Success records get no Counter or Thresholds. Condition and Progress may stay null.
    /// </summary>
    static void Success(string id, string nameFr, string nameEn, string descFr, string descEn,
        Func<Profile, bool>? condition = null, Func<Profile, (long, long)>? progress = null,
        bool hidden = false)
        => All.Add(new Achievement
        {
            Id = id, Domain = _domain, SectionFr = _sectionFr, SectionEn = _sectionEn,
            NameFr = nameFr, NameEn = nameEn, DescFr = descFr, DescEn = descEn,
            Condition = condition, Progress = progress, Hidden = hidden, Available = _available,
        });

    /// <summary>
    /// Challenge records get no Condition or Progress. The counter is compared against the
    /// thresholds list.
    /// </summary>
    static void Challenge(string id, string nameFr, string nameEn, string descFr, string descEn,
        Func<Profile, long> counter, long[] thresholds, Func<long, string>? show = null)
        => All.Add(new Achievement
        {
            Id = id, Domain = _domain, SectionFr = _sectionFr, SectionEn = _sectionEn,
            NameFr = nameFr, NameEn = nameEn, DescFr = descFr, DescEn = descEn,
            Counter = counter, Thresholds = thresholds, Show = show, Available = _available,
        });

    /// <summary>
    /// Pairs current and target into the tuple that Progress returns, e.g. Count(3, 8) for three of
    /// eight ores mined.
    /// </summary>
    static (long, long) Count(long current, long target) => (current, target);

    /// <summary>
    /// Non-challenge records that are currently available, leaving out secret.legend.
    /// </summary>
    static IEnumerable<Achievement> OtherSuccesses()
        => All.Where(a => !a.IsChallenge && a.Id != "secret.legend" && a.Available());

    /// <summary>
    /// Upper-cases only the first character and returns an empty string unchanged. Example: "fer"
    /// becomes "Fer".
    /// </summary>
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // ---- static tables ------------------------------------------------

    public static readonly UpgradeType[] GamePerks =
    [
        UpgradeType.OreSwarm, UpgradeType.SpeedBlast, UpgradeType.DrillBurst,
        UpgradeType.OreFrenzy, UpgradeType.BulkEject, UpgradeType.LaserMining,
        UpgradeType.PodMining,
    ];

    /// <summary>
    /// Each ore has its own profile key and threshold ladder. Diamond's second step is 25 instead
    /// of 10.
    /// </summary>
    public static readonly (ResourceType type, string fr, string en, long[] thresholds)[] Ores =
    [
        (ResourceType.Bronze, "bronze", "bronze", Steps(1, 10, 50, 100, 500, 1_000, 5_000, 10_000, 50_000, 100_000, 500_000, 1_000_000)),
        (ResourceType.Iron, "fer", "iron", Steps(1, 10, 50, 100, 500, 1_000, 5_000, 10_000, 50_000, 100_000, 500_000, 1_000_000)),
        (ResourceType.Gold, "or", "gold", Steps(1, 10, 50, 100, 500, 1_000, 5_000, 10_000, 50_000, 100_000, 500_000, 1_000_000)),
        (ResourceType.Copper, "cuivre", "copper", Steps(1, 10, 50, 100, 500, 1_000, 5_000, 10_000, 50_000, 100_000, 500_000, 1_000_000)),
        (ResourceType.Crystal, "cristal", "crystal", Steps(1, 10, 50, 100, 500, 1_000, 5_000, 10_000, 50_000, 100_000, 500_000, 1_000_000)),
        (ResourceType.Aluminium, "aluminium", "aluminium", Steps(1, 10, 50, 100, 500, 1_000, 5_000, 10_000, 50_000, 100_000, 500_000, 1_000_000)),
        (ResourceType.Diamond, "diamant", "diamond", Steps(1, 25, 50, 100, 500, 1_000, 5_000, 10_000, 50_000, 100_000, 500_000, 1_000_000)),
        (ResourceType.Iridium, "iridium", "iridium", Steps(1, 10, 50, 100, 500, 1_000, 5_000, 10_000, 50_000, 100_000, 500_000, 1_000_000)),
    ];

    /// <summary>
    /// Ingot types used to build the "delivered." profile keys.
    /// </summary>
    public static readonly (ResourceType type, string fr, string en)[] Ingots =
    [
        (ResourceType.BronzeIngot, "bronze", "bronze"),
        (ResourceType.IronIngot, "fer", "iron"),
        (ResourceType.GoldIngot, "or", "gold"),
        (ResourceType.CopperIngot, "cuivre", "copper"),
        (ResourceType.CrystalIngot, "cristal", "crystal"),
        (ResourceType.AluminiumIngot, "aluminium", "aluminium"),
    ];

    // (type, plural FR, plural EN, lettre, adjectif FR).
    public static readonly (BuildType type, string plFr, string plEn, string letter, string adjFr)[] Buildings =
    [
        (BuildType.Storage, "coffres", "chests", "X", "X"),
        (BuildType.Furnace, "fours", "furnaces", "F", "Fs"),
        (BuildType.Quarry, "forages", "drills", "D", "Ds"),
        (BuildType.Generator, "scanners", "scanners", "G", "Gs"),
    ];

    /// <summary>
    /// The key is stored apart from the two display texts.
    /// </summary>
    public static readonly (string key, string fr, string en)[] Mutators =
    [
        ("fragile", "fragile", "fragile"),
        ("supersonic", "supersonique", "supersonic"),
        ("coffre froid", "coffre froid", "cold chest"),
        ("maître des fours", "maître des fours", "master of furnaces"),
        ("précaire", "précaire", "precarious"),
        ("ferraille", "ferraille", "scrapyard"),
        ("doublé", "doublé", "doubled"),
        ("perks interdits", "perks interdits", "no perks"),
    ];

    // ---- catalog ------------------------------------------------------

    static Catalog()
    {
        // Everything up to the next Section call gets Domain.Core and is always available.
        Section(Domain.Core, "LE CŒUR DU JEU", "CORE GAME");

        // Reads the same "blocks" counter as the prod.blocks challenge.
        Success("core.first-block", "C'est parti", "Off we go",
            "Casser le premier bloc du Mars Supply Drop.", "Break the first block of the Mars Supply Drop.",
            p => p.Get("blocks") > 0);

        // The condition needs a positive mined counter for every Ores entry, and progress counts
        // how many have one. Example: bronze, iron and gold mined gives (3, 8).
        Success("core.all-bigministry", "Frère de Big Ministry", "Big Ministry's brother",
            "Avoir miné chaque minerai.", "Have mined every ore.",
            p => Ores.All(o => p.Get("mined." + o.type) > 0),
            p => Count(Ores.Count(o => p.Get("mined." + o.type) > 0), Ores.Length));

        // Ids and keys are built from the enum name, so renaming an enum member changes both the
        // achievement id and the profile key.
        foreach (var (type, fr, en, thresholds) in Ores)
        {
            // key is a new local on each pass, so each lambda reads its own ore's counter.
            var key = "mined." + type;
            // In interpolated strings {{t}} gives a literal {t} in the description text.
            Challenge($"core.mined-{type}", Cap(fr), Cap(en),
                $"Miner {{t}} {fr} au total.", $"Mine a total of {{t}} {en}.",
                p => p.Get(key), thresholds);
        }

        // Capitalised names indexed in step with Ingots, so both arrays must stay in the same
        // order and length.
        string[] ingotFr = ["Bronze", "Fer", "Or", "Cuivre", "Cristal", "Aluminium"];
        string[] ingotEn = ["Bronze", "Iron", "Gold", "Copper", "Crystal", "Aluminium"];
        for (var i = 0; i < Ingots.Length; i++)
        {
            // Only the type is taken from the table; the display names come from ingotFr and
            // ingotEn.
            var (type, _, _) = Ingots[i];
            var key = "delivered." + type;
            // Every ingot shares the same threshold ladder, from 1 to 1,000,000.
            Challenge($"core.delivered-{type}", $"{ingotFr[i]} de la cabane", $"{ingotEn[i]} from the shack",
                $"Livrer {{t}} lingots au conteneur du Mars Supply Drop.", $"Deliver {{t}} ingots to the Mars Supply Drop container.",
                p => p.Get(key), Steps(1, 10, 50, 100, 500, 1_000, 5_000, 10_000, 50_000, 100_000, 500_000, 1_000_000));
        }

        // II. La base.
        Success("base.first-build", "Les débuts de l'ingénieur", "An engineer's beginnings",
            "Le premier bâtiment posé : le tuto compte.", "The first building placed: the tutorial counts.",
            p => Buildings.Any(b => p.Get("built." + b.type) > 0));
        // Progress counts the building types with at least one placed, out of the four in
        // Buildings.
        Success("base.full-set", "Plein F, D, G et X", "All four types at once",
            "Les quatre bâtiments du jeu à la fois.", "All four building types in the hold at once.",
            p => Buildings.All(b => p.Get("built." + b.type) > 0),
            p => Count(Buildings.Count(b => p.Get("built." + b.type) > 0), Buildings.Length));

        // IV. Progression.
        Success("perf.score-2000", "Vinyl Club", "Vinyl Club",
            "Terminer avec 2000 points.", "Finish with 2000 points.",
            p => p.Get("best.score") >= 2000, p => Count(p.Get("best.score"), 2000));

        // VIII. Production.
        Challenge("prod.blocks", "Opérateur de carotteuse", "Core sampler",
            "Extraire 5 000, 50 000, 500 000, 1 000 000 blocs.",
            "Mine 5,000, 50,000, 500,000, 1,000,000 blocks.",
            p => p.Get("blocks"), Steps(500, 5000, 50_000, 500_000, 1_000_000));

        // XIV. Perks.
        Success("perk.legendary", "Déchaine la bête", "Unchained",
            "Débloquer un perk legendary dans la run.", "Unlock a legendary perk in the run.",
            p => p.Get("perks.legendary") >= 1);
    }
}
