namespace LanteFen;

/// <summary>Exécute un crochet sans jamais casser le jeu ni les autres crochets.</summary>
internal static class Safe
{
    public static void Run(string label, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            ValleVia.Plugin.Logger.LogWarning($"{label} : {e.Message}");
        }
    }
}
