namespace ValleVia;

/// <summary>Tour du monde : le fond, les deux bords, puis ressortir par le haut, dans la même run.</summary>
internal static class WorldTour
{
    /// <summary>Le fond a été atteint pendant cette run.</summary>
    private static bool _reachedBottom;

    /// <summary>Début d'un run : on oublie ce que la précédente a atteint</summary>
    public static void OnRunStart() => _reachedBottom = false;

    /// <summary>Suit la case du joueur, comme Poll</summary>
    public static void Update(Game game, GameRecord g)
    {
        if (game.player == null || BlockManager.Instance == null) return;
        var cell = BlockManager.Instance.PositionToCell(game.player.transform.position);
        // The bottom rows are those with cell y of 2 or less, as in Poll; the top ones mirror the
        // edges, MapHeight - 2 and above.
        if (cell.y <= 2) _reachedBottom = true;
        if (_reachedBottom && cell.y >= Const.MapHeight - 2) g.runExited = true;
        if (g.runLeft && g.runRight && g.runExited && Store.Profile.Get("explore.tour") == 0)
        {
            Store.Profile.counters["explore.tour"] = 1;
            Tracker.Changed();
        }
    }
}
