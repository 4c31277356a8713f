namespace LanteFen;

/// <summary>Instance du jeu : « --instance 2 » sur la ligne de commande sépare ses données.</summary>
internal static class GameInstance
{
    /// <summary>Vide pour un jeu lancé normalement, « _2 » pour « --instance 2 » ; lu une fois.</summary>
    public static readonly string Suffix = Read(Environment.GetCommandLineArgs());

    private static string Read(string[] args)
    {
        var i = Array.IndexOf(args, "--instance");
        return i >= 0 && i + 1 < args.Length ? "_" + args[i + 1] : "";
    }
}
