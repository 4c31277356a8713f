/*
 * Display helpers for roman numerals and muted text.
 */
using UnityEngine;

namespace ValleVia;

/// <summary>Aides d'affichage</summary>
internal static class Ui
{
    /// <summary>
    /// Values 0–7 use the table, so 3 becomes "III", and anything else is printed as a number.
    /// </summary>
    public static string Roman(int n) => n >= 0 && n < Numerals.Length ? Numerals[n] : n.ToString();
    public static string Muted(string text) => "<color=#AEB8C8>" + text + "</color>";

    private static readonly string[] Numerals = { "0", "I", "II", "III", "IV", "V", "VI", "VII" };
}
