/*
 * Covers the saved-account rules of the gateway and the marker store behind them. Through
 * GatewayHarness, a vaulted method is charged, made default or removed only for the vault customer
 * that owns it and only in the configured currency. Listing returns every saved account. The last
 * test builds PayPalMarkerStore over an InMemoryPluginStore that can hold no keys, to show how it
 * reacts to a full store and to a malformed key.
 */
using Hostpanel.HostStandIns;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.PayPal.Application;
using Renrelia.Hostpanel.Plugins.PayPal.Domain;

namespace Renrelia.Hostpanel.Plugins.PayPal.Tests;

public sealed class PayPalStoredCredentialsTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task ASavedAccount_ServesOnlyItsOwnCustomer_InTheConfiguredCurrency()
    {
        var harness = new GatewayHarness();
        var method = (await harness.SaveAccountAsync("client-1")).Method!.MethodRef;
        // Vault customer ids derive from client ids, so owner is the customer the account was
        // saved under.
        var owner = PayPalVaultCustomerIds.For("client-1");
        var other = PayPalVaultCustomerIds.For("client-2");

        // Charging the method for another customer, or in 840 instead of the configured 978, is
        // declined.
        Assert.Equal(StoredChargeOutcome.Declined, (await harness.Gateway.ChargeAsync(new StoredChargeInstruction(other, method, 100, "978", "INV-1", "k1"), None)).Outcome);
        Assert.Equal(StoredChargeOutcome.Declined, (await harness.Gateway.ChargeAsync(new StoredChargeInstruction(owner, method, 100, "840", "INV-1", "k2"), None)).Outcome);
        // A zero amount throws rather than declining.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => harness.Gateway.ChargeAsync(new StoredChargeInstruction(owner, method, 0, "978", "INV-1", "k3"), None));
        // "client 1" contains a space and is not a valid vault customer id, so listing throws.
        await Assert.ThrowsAsync<ArgumentException>(() => harness.Gateway.ListMethodsAsync("client 1", None));
        // Changing or removing another customer's method throws, and that customer lists nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => harness.Gateway.SetDefaultMethodAsync(other, method, None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => harness.Gateway.RemoveMethodAsync(other, method, None));
        Assert.Empty(await harness.Gateway.ListMethodsAsync(other, None));

        // Removing an account PayPal no longer knows is not an error.
        await harness.Gateway.RemoveMethodAsync(owner, method, None);
        // The second removal of the same method completes without error.
        await harness.Gateway.RemoveMethodAsync(owner, method, None);
        Assert.Empty(await harness.Gateway.ListMethodsAsync(owner, None));
    }

    [Fact]
    public async Task ListMethods_ReadsEveryPageOfPayPalsList()
    {
        var harness = new GatewayHarness();
        for (var i = 0; i < 6; i++)
        {
            await harness.SaveAccountAsync("client-3");
        }

        // All six accounts saved for client-3 must be listed.
        Assert.Equal(6, (await harness.Gateway.ListMethodsAsync(PayPalVaultCustomerIds.For("client-3"), None)).Count);
    }

    [Fact]
    public async Task MarkerStore_LosesAMarkerToAFullStore_ButRefusesABadKeyBeforeTheStoreIsTouched()
    {
        // maxKeys 0 leaves no room, so every write hits the quota.
        var markers = new PayPalMarkerStore(new InMemoryPluginStore(TimeProvider.System, maxKeys: 0), NullLogger.Instance);

        // RememberAsync reports false instead of throwing when the store is full, and nothing is
        // stored under the key.
        Assert.False(await markers.RememberAsync("paypal:charge:1", "ORDER-1", None));
        Assert.Null(await markers.GetAsync("paypal:charge:1", None));
        // SetAsync lets the quota exception through.
        await Assert.ThrowsAsync<PluginStoreQuotaException>(() => markers.SetAsync("paypal:default:1", "TOKEN-1", None));
        // A key with a space is refused with ArgumentException before the store is touched.
        await Assert.ThrowsAsync<ArgumentException>(() => markers.GetAsync("paypal:charge:a b", None));
    }
}
