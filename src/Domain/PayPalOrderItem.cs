namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>One line of an itemised order: a name, a quantity, and the unit price.</summary>
/// <param name="Name">The line description.</param>
/// <param name="Quantity">The whole quantity — PayPal itemises whole units.</param>
/// <param name="UnitAmountMinor">The unit price, in the order's own currency minor units.</param>
internal sealed record PayPalOrderItem(string Name, int Quantity, long UnitAmountMinor);
