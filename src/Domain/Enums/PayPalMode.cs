/*
 * Chooses between sandbox and live environments; zero matches neither member.
 */
namespace Renrelia.Hostpanel.Plugins.PayPal.Domain.Enums;

internal enum PayPalMode
{
    Sandbox = 1,
    Live = 2,
}
