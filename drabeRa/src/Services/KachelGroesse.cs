/*
 * Three tile sizes, cast from SettingsPage option indexes 0 to 2 in order.
 */
namespace drabeRa.Services;

public enum KachelGroesse
{
    Klein,
    Mittel,
    Gross
}
