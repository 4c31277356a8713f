using System;
using System.Globalization;
using LanteFen;

namespace ValleVia;

internal class Achievement
{
    public string Id;
    public Domain Domain;
    public string SectionFr, SectionEn;
    public string NameFr, NameEn;
    public string DescFr, DescEn;
    public bool Hidden;
    public Func<bool> Available = () => true;
    public Func<Profile, bool> Condition;
    public Func<Profile, (long value, long target)> Progress;  // one-shot achievements

    // Challenges: the milestones to reach, in ascending order, and the live value to climb.
    public Func<Profile, long> Counter;
    public long[] Thresholds;          // null for a one-shot achievement
    public Func<long, string> Show;    // how a value reads in the UI; Format when null

    public bool IsChallenge => Thresholds != null;
    public string Name => Lang.Pick(NameFr, NameEn);
    public string Section => Lang.Pick(SectionFr, SectionEn);
    /// <summary>
    /// A challenge counts as unlocked from its first level; a one-shot, once its id is in the
    /// unlocked map.
    /// </summary>
    public bool Unlocked => IsChallenge ? Level > 0 : Store.Profile.unlocked.ContainsKey(Id);

    public int Level => Store.Profile.levels.TryGetValue(Id, out var l) ? l : 0;
    /// <summary>
    /// A one-shot achievement counts as a single level.
    /// </summary>
    public int MaxLevel => Thresholds?.Length ?? 1;
    public bool Complete => IsChallenge ? Level >= MaxLevel : Unlocked;
    public long Value => Counter == null ? 0 : Counter(Store.Profile);

    /// The next milestone: the top one once every level is reached.
    public long Threshold(int level) => Thresholds[Math.Min(level, Thresholds.Length - 1)];
    public string Display(long value) => Show != null ? Show(value) : Format(value);

    // The description is a template whose slot is filled with the next milestone. A challenge
    // that is already complete keeps the wording of its last milestone.
    public string Description => Lang.Pick(DescFr, DescEn).Replace("{t}", IsChallenge ? Display(Threshold(Level)) : "");

    /// Wording for one milestone, used when listing a challenge’s levels.
    public string DescriptionAt(int level) => Lang.Pick(DescFr, DescEn).Replace("{t}", Display(Threshold(level - 1)));

    /// <summary>
    /// N0 with the invariant culture gives "1,234,567"; French swaps the commas for spaces, "1 234
    /// 567".
    /// </summary>
    public static string Format(long n)
    {
        var text = n.ToString("N0", CultureInfo.InvariantCulture);
        return Lang.IsFrench ? text.Replace(',', ' ') : text;
    }

    /// Seconds as a playtime figure, for milestones measured in time.
    public static string Duration(long seconds)
    {
        // Integer division drops leftover seconds: 59 reads "0 min", 5400 reads "1 h 30", 7200
        // reads "2 h", 3660 reads "1 h 01".
        var minutes = seconds / 60;
        var hours = minutes / 60;
        if (hours == 0)
            return $"{minutes} min";
        return minutes % 60 == 0 ? $"{hours} h" : $"{hours} h {minutes % 60:00}";
    }

    /// Seconds as a mm:ss clock, for a best time.
    public static string Clock(double seconds)
    {
        // Zero or less means no time is recorded.
        if (seconds <= 0)
            return "--:--";
        // Minutes are not wrapped into hours: 125.7 reads "02:05", 3725 reads "62:05".
        return $"{(int)(seconds / 60):00}:{(int)(seconds % 60):00}";
    }
}

/// Domaine d'un succès : la partie du jeu dont il relève.
internal enum Domain { Core }
