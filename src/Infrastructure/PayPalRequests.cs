using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;

namespace Renrelia.Hostpanel.Plugins.PayPal.Infrastructure;

/// <summary>
/// The JSON bodies <see cref="PayPalApiClient"/> sends.
///
/// A value that is absent, or that the Domain helpers refuse, is left out of the body rather than
/// sent as null, so PayPal falls back to its own default for it.
/// </summary>
internal static class PayPalRequests
{
    private const string CaptureIntent = "CAPTURE";

    // Saved for later charges made by the merchant, once PayPal has taken the payment.
    private const string StoreOnSuccess = "ON_SUCCESS";
    private const string MerchantUsage = "MERCHANT";

    // A payment token is made from the setup token the buyer approved.
    private const string SetupTokenType = "SETUP_TOKEN";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string CreateOrder(PaymentInstruction instruction, PayPalCurrency currency, string? brandName)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentNullException.ThrowIfNull(currency);

        // The same condition PayPalPaymentGateway.CreatePaymentAsync hands PayPalRequestIds.ForOrder,
        // so the request id always keys on the vault customer id the body carries.
        var vaultCustomer = instruction.SavePaymentMethod && PayPalVaultCustomerIds.IsValid(instruction.CustomerRef)
            ? instruction.CustomerRef
            : null;
        // The same items the request id keys on; without them the order is one unnamed line.
        var items = PayPalOrderItems.TryBuild(instruction.Lines, instruction.AmountMinor, currency);
        var name = PayPalPayerName.Parse(instruction.PayerName);
        var country = PayPalBillingCountry.Clean(instruction.BillingCountry);

        return Serialize(new
        {
            intent = CaptureIntent,
            purchase_units = new[]
            {
                new
                {
                    reference_id = instruction.OrderNumber,
                    invoice_id = instruction.OrderNumber,
                    amount = new
                    {
                        currency_code = currency.Alpha,
                        value = PayPalCurrencies.ToValueText(instruction.AmountMinor, currency),
                        // PayPal checks items against a breakdown, so one goes only with items.
                        breakdown = items is null ? null : new { item_total = Money(currency, instruction.AmountMinor) },
                    },
                    items = items?.Select(i => new
                    {
                        name = i.Name,
                        quantity = i.Quantity.ToString(CultureInfo.InvariantCulture),
                        unit_amount = Money(currency, i.UnitAmountMinor),
                    }),
                },
            },
            payment_source = new
            {
                paypal = new
                {
                    email_address = PayPalPayerEmail.Clean(instruction.PayerEmail),
                    name = name is null ? null : new { given_name = name.GivenName, surname = name.Surname },
                    address = country is null ? null : new { country_code = country },
                    attributes = vaultCustomer is null ? null : new
                    {
                        customer = new { id = vaultCustomer },
                        vault = new { store_in_vault = StoreOnSuccess, usage_type = MerchantUsage },
                    },
                    experience_context = new
                    {
                        return_url = instruction.ReturnUrl,
                        brand_name = Present(brandName),
                        locale = PayPalLocales.Resolve(instruction.Language),
                    },
                },
            },
        });
    }

    public static string Refund(PayPalCurrency currency, long amountMinor) =>
        Serialize(new { amount = Money(currency, amountMinor) });

    /// <summary>
    /// The payer comes back to the return address after approving and after cancelling alike; the
    /// token's status tells the two apart.
    /// </summary>
    public static string SetupToken(string customerId, string returnUrl, string? brandName) =>
        Serialize(new
        {
            customer = new { id = customerId },
            payment_source = new
            {
                paypal = new
                {
                    usage_type = MerchantUsage,
                    experience_context = new { return_url = returnUrl, cancel_url = returnUrl, brand_name = Present(brandName) },
                },
            },
        });

    public static string PaymentTokenFromSetup(string setupTokenId) =>
        Serialize(new { payment_source = new { token = new { id = setupTokenId, type = SetupTokenType } } });

    /// <summary>An order paid at once with a saved account; a null return address is left out.</summary>
    public static string VaultedOrder(string paymentTokenId, PayPalCurrency currency, long amountMinor, string? invoiceReference, string? returnUrl) =>
        Serialize(new
        {
            intent = CaptureIntent,
            purchase_units = new[]
            {
                new { reference_id = invoiceReference, invoice_id = invoiceReference, amount = Money(currency, amountMinor) },
            },
            payment_source = new
            {
                paypal = new
                {
                    vault_id = paymentTokenId,
                    experience_context = returnUrl is null ? null : new { return_url = returnUrl },
                },
            },
        });

    /// <summary>
    /// The delivery's body goes in as the text that arrived, never re-serialised, because PayPal's
    /// signature covers its exact bytes. A body that is not JSON throws JsonException.
    /// </summary>
    public static string VerifyWebhook(string webhookId, PayPalWebhookDelivery delivery)
    {
        ArgumentNullException.ThrowIfNull(delivery);

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("auth_algo", delivery.AuthAlgo);
            writer.WriteString("cert_url", delivery.CertUrl);
            writer.WriteString("transmission_id", delivery.TransmissionId);
            writer.WriteString("transmission_sig", delivery.TransmissionSig);
            writer.WriteString("transmission_time", delivery.TransmissionTime);
            writer.WriteString("webhook_id", webhookId);
            writer.WritePropertyName("webhook_event");
            writer.WriteRawValue(delivery.Body);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static object Money(PayPalCurrency currency, long amountMinor) =>
        new { currency_code = currency.Alpha, value = PayPalCurrencies.ToValueText(amountMinor, currency) };

    private static string? Present(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static string Serialize<T>(T body) => JsonSerializer.Serialize(body, JsonOptions);
}
