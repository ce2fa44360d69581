/*
 * Theme choice; System is declared first, so it is the zero default.
 */
namespace UnderFTP.Core.Models;

public enum ThemePreference
{
    System,
    Light,
    Dark
}
