/*
 * Checks the JSON bodies PayPalRequests writes: CreateOrder for a checkout, VaultedOrder for a
 * charge on a saved account, and VerifyWebhook for signature verification. Each test parses the
 * returned string with JsonNode and inspects fields, so it asserts what goes over the wire. The
 * create-order cases apply the domain helpers: amounts in PayPal's decimals, and items only when
 * they sum to the charge. Payer, vault and locale fields are left out when they fail their checks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;
using Renrelia.Hostpanel.Plugins.PayPal.Domain.Webhooks;
using Renrelia.Hostpanel.Plugins.PayPal.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.PayPal.Tests;

public sealed class PayPalRequestsTests
{
    private static readonly PayPalCurrency Eur = PayPalCurrencies.FromAlpha("EUR")!;

    [Fact]
    public void CreateOrder_CarriesItemsPayerVaultAndExperience_AsTheDomainHelpersCleanThem()
    {
        // Two Hosting lines at 10.00 plus one Domain line at 5.00 sum to the 25.00 charge, so
        // items and an item_total breakdown are sent.
        var instruction = new PaymentInstruction("INV-7", 2500, "https://panel.example/return")
        {
            Lines = [new PaymentInvoiceLine("Hosting", 2, 1000), new PaymentInvoiceLine("Domain", 1, 500)],
            PayerEmail = " ana@example.org ",
            PayerName = "Ana  Maria Silva",
            BillingCountry = " pt ",
            Language = "PT",
            SavePaymentMethod = true,
            CustomerRef = "hp0123456789abcdef0123",
        };

        // The third argument is the brand name placed in experience_context.
        var order = JsonNode.Parse(PayPalRequests.CreateOrder(instruction, Eur, "Renrelia"))!;

        var unit = order["purchase_units"]![0]!;
        Assert.Equal("CAPTURE", (string?)order["intent"]);
        // The invoice number fills both reference_id and invoice_id.
        Assert.Equal(("INV-7", "INV-7"), ((string?)unit["reference_id"], (string?)unit["invoice_id"]));
        Assert.Equal("25.00", (string?)unit["amount"]!["value"]);
        Assert.Equal("25.00", (string?)unit["amount"]!["breakdown"]!["item_total"]!["value"]);
        Assert.Equal(["Hosting:2:10.00", "Domain:1:5.00"], unit["items"]!.AsArray()
            .Select(i => $"{i!["name"]}:{i["quantity"]}:{i["unit_amount"]!["value"]}"));
        var paypal = order["payment_source"]!["paypal"]!;
        // The email is trimmed.
        Assert.Equal("ana@example.org", (string?)paypal["email_address"]);
        // The name splits at its last space after the double space is collapsed, so "Ana  Maria
        // Silva" gives "Ana Maria" and "Silva".
        Assert.Equal(("Ana Maria", "Silva"), ((string?)paypal["name"]!["given_name"], (string?)paypal["name"]!["surname"]));
        // The country is trimmed and upper-cased.
        Assert.Equal("PT", (string?)paypal["address"]!["country_code"]);
        // A valid vault customer id together with SavePaymentMethod sends the customer id and
        // ON_SUCCESS storage.
        Assert.Equal("hp0123456789abcdef0123", (string?)paypal["attributes"]!["customer"]!["id"]);
        Assert.Equal("ON_SUCCESS", (string?)paypal["attributes"]!["vault"]!["store_in_vault"]);
        Assert.Equal("https://panel.example/return", (string?)paypal["experience_context"]!["return_url"]);
        // Language "PT" with billing country " pt " gives the locale pt-PT.
        Assert.Equal(("Renrelia", "pt-PT"), ((string?)paypal["experience_context"]!["brand_name"], (string?)paypal["experience_context"]!["locale"]));
    }

    [Fact]
    public void CreateOrder_LeavesOutWhatIsAbsentOrRefused_AndTheVaultUnlessItsIdIsValid()
    {
        // The lines sum to 20.00 against a 25.00 charge, the email has a space, the country has
        // three letters and the customer ref is not a valid vault id.
        var instruction = new PaymentInstruction("INV-8", 2500, "https://panel.example/return")
        {
            Lines = [new PaymentInvoiceLine("Hosting", 1, 2000)],
            PayerEmail = "two words@example.org",
            BillingCountry = "PRT",
            Language = "en-GB",
            SavePaymentMethod = true,
            CustomerRef = "not a vault id",
        };

        // The brand name is blank.
        var order = JsonNode.Parse(PayPalRequests.CreateOrder(instruction, Eur, " "))!;

        var unit = order["purchase_units"]![0]!.AsObject();
        Assert.False(unit.ContainsKey("items"));
        Assert.False(unit["amount"]!.AsObject().ContainsKey("breakdown"));
        // Items, breakdown, email, address, vault and customer are all dropped, leaving only
        // experience_context under the paypal source.
        Assert.Equal(["experience_context"], order["payment_source"]!["paypal"]!.AsObject().Select(p => p.Key));
        // Brand name and locale are left out too, so only return_url remains.
        Assert.Equal(["return_url"], order["payment_source"]!["paypal"]!["experience_context"]!.AsObject().Select(p => p.Key));
    }

    [Fact]
    public void VaultedOrder_PaysWithTheSavedAccount_AndLeavesOutAMissingReturnUrl()
    {
        // Arguments in order: vault token, currency, 1299 minor units, invoice, and a null return
        // URL.
        var order = JsonNode.Parse(PayPalRequests.VaultedOrder("TOKEN1", Eur, 1299, "INV-9", null))!;

        Assert.Equal("12.99", (string?)order["purchase_units"]![0]!["amount"]!["value"]);
        // The paypal source holds only vault_id, with no experience_context for the missing return
        // URL.
        Assert.Equal(["vault_id"], order["payment_source"]!["paypal"]!.AsObject().Select(p => p.Key));
        Assert.Equal("TOKEN1", (string?)order["payment_source"]!["paypal"]!["vault_id"]);
    }

    [Fact]
    public void VerifyWebhook_EmbedsTheBodyByteExact_AndThrowsForABodyThatIsNotJson()
    {
        // The body's spacing, newline and the 10.50 literal are the parts a reserialisation could
        // change.
        const string body = "{ \"id\" : \"WH-1\",\n  \"amount\": 10.50 }";
        var delivery = new PayPalWebhookDelivery("algo", "https://api-m.paypal.com/cert", "tid", "sig", "2026-12-15T00:00:00Z", body);

        var request = PayPalRequests.VerifyWebhook("WEBHOOK-1", delivery);

        // The body ends the request verbatim, after webhook_id and before the closing brace, so
        // what PayPal verifies is byte for byte what was delivered.
        Assert.EndsWith("\"webhook_id\":\"WEBHOOK-1\",\"webhook_event\":" + body + "}", request);
        Assert.Equal("sig", (string?)JsonNode.Parse(request)!["transmission_sig"]);
        // The body is still parsed, so text that is not JSON throws a JsonException or subtype
        // rather than being embedded.
        Assert.ThrowsAny<JsonException>(() => PayPalRequests.VerifyWebhook("WEBHOOK-1", delivery with { Body = "{not json" }));
    }
}
