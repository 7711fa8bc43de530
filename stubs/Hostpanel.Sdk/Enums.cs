// Stand-in for the hosting panel's SDK: the enumerations the plug-in contracts share.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum GatewayPaymentState
{
    Pending,
    Completed,
    Failed,
    Refunded,
    Reversed,
}

public enum PaymentFailureReason
{
    CardDeclined,
    PaymentFailed,
}

public enum PaymentRefundState
{
    Pending,
    Completed,
    Failed,
}

public enum StoredChargeOutcome
{
    Succeeded,
    Accepted,
    RequiresAction,
    Declined,
}

public enum SaveMethodMode
{
    Redirect,
}

public enum SavedMethodKind
{
    PayPalAccount,
}

public enum PluginHealth
{
    Healthy,
    Degraded,
    NeedsAttention,
}

public enum PluginArea
{
    ExternalEvent,
}

public enum PluginRouteMethod
{
    Get,
    Post,
}
