using System.Globalization;

namespace LanteFen;

/// <summary>Langue de l'interface : français si celle du joueur l'est, anglais sinon.</summary>
internal static class Lang
{
    public static bool IsFrench => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr";

    public static string Pick(string fr, string en) => IsFrench ? fr : en;
}
