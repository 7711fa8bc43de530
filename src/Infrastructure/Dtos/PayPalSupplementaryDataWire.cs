namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// The PayPal <c>supplementary_data</c> node, carrying the
/// <c>related_ids</c> section.
/// </summary>
internal sealed record PayPalSupplementaryDataWire(
    [property: JsonPropertyName("related_ids")] PayPalRelatedIdsWire? RelatedIds);
