/*
 * Two themes; Dark is the zero value and so the enum's default.
 */
namespace Evmeno.Desktop.Core;

public enum WindowTheme
{
    Dark,
    Light
}
