namespace LanteFen;

/// <summary>Jeu sans mod : aucun plug-in chargé hors celui-ci et le speedrun, qui ne fait que chronométrer.</summary>
internal static class Vanilla
{
    public static bool Active
        => Il2CppUtil.Plugins().All(p => p.Metadata.GUID is ValleVia.Plugin.Guid or ValleVia.Mods.Speedrun);
}
