namespace Renrelia.Hostpanel.Plugins.PayPal.Domain;

/// <summary>
/// A currency PayPal accepts for international card processing, with the decimal
/// places the v2 API writes it at. Those differ from its own ISO-4217 exponent for
/// the forint and the new Taiwan dollar, which PayPal takes as whole units —
/// so the wire decimals are a fact to register rather than one to derive.
/// </summary>
/// <param name="Alpha">The ISO-4217 alpha-3 code — what an order's <c>amount.currency_code</c> carries.</param>
/// <param name="Numeric">The ISO-4217 numeric code, as the platform records it.</param>
/// <param name="WireDecimals">The decimal places PayPal expects on the wire — <c>0</c> for JPY/HUF/TWD, else <c>2</c>.</param>
internal sealed record PayPalCurrency(string Alpha, string Numeric, int WireDecimals);
