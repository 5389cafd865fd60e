using System.Text.Json.Serialization;

namespace ObnoRa.Core.Models;

/// <summary>
/// Plan durations run from one month to three years.
/// </summary>
public enum MembershipPlanCode
{
    OneMonth,
    SixMonths,
    OneYear,
    ThreeYears
}

/// <summary>
/// DeviceLimit is a separate state from the trial and premium states.
/// </summary>
public enum MembershipAccessState
{
    TrialAvailable,
    TrialActive,
    TrialExpired,
    TrialUnavailable,
    Premium,
    DeviceLimit
}

public enum PaymentOrderState
{
    Pending,
    Paid,
    Closed,
    Failed
}
