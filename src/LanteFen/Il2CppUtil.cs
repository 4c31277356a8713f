using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace LanteFen;

internal static class Il2CppUtil
{
    /// <summary>Les plug-ins chargés par le chainloader IL2CPP.</summary>
    public static IEnumerable<PluginInfo> Plugins() => IL2CPPChainloader.Instance.Plugins.Values;

    /// <summary>La foreuse du joueur, comparée par pointeur IL2CPP ; faux pour null.</summary>
    public static bool IsPlayer(Driller driller)
        => driller != null && Game.Instance?.player?.driller?.Pointer == driller.Pointer;
}
