/*
 * Defines the membership data model: access states, a fixed catalogue of plans with ready-made
 * display text, devices bound to an account, a status snapshot, and payment orders. Each plan
 * pairs a client enum with a server code string. The snapshot decides feature access from its
 * state alone.
 */
using System.Text.Json;

namespace ObnoRa.Core.Models;

/// <summary>
/// DeviceLimitReached is a separate state from the trial and premium states.
/// </summary>
public enum MembershipAccessState
{
    Unknown,
    TrialAvailable,
    TrialActive,
    TrialExpired,
    TrialUnavailable,
    DeviceLimitReached,
    MembershipRequired,
    Premium
}

public enum MembershipPlanCode
{
    OneMonth,
    SixMonths,
    OneYear,
    ThreeYears
}

public enum PaymentOrderState
{
    Pending,
    Paid,
    Closed,
    Failed
}

public sealed record MembershipPlan(
    MembershipPlanCode Code,
    string ServerCode,
    string Title,
    int Months,
    int TotalPriceYuan,
    string MonthlyPriceText,
    string? Badge)
{
    /// <summary>
    /// Prices are whole yuan, so 87 becomes "¥87". MonthlyPriceDisplay uses the stored
    /// MonthlyPriceText as given and does not compute it from total and months.
    /// </summary>
    public string TotalPriceText => $"¥{TotalPriceYuan}";
    public string MonthlyPriceDisplay => "约 ¥" + MonthlyPriceText + " / 月";
    public string DurationText => Months == 1 ? "1 个月" : $"{Months} 个月";

    public static IReadOnlyList<MembershipPlan> All { get; } =
    [
        new MembershipPlan(
            MembershipPlanCode.OneMonth,
            "one_month",
            "一个月会员",
            1,
            18,
            "18",
            null),
        new MembershipPlan(
            MembershipPlanCode.SixMonths,
            "six_months",
            "半年会员",
            6,
            87,
            "14.5",
            null),
        new MembershipPlan(
            MembershipPlanCode.OneYear,
            "one_year",
            "一年会员",
            12,
            99,
            "8.2",
            "推荐"),
        new MembershipPlan(
            MembershipPlanCode.ThreeYears,
            "three_years",
            "三年会员",
            36,
            180,
            "5",
            "最划算")
    ];
}

public sealed record MembershipDevice(
    string Key,
    string Name,
    string Platform,
    long BoundAtMs,
    long LastSeenAtMs,
    bool IsCurrent);

public sealed record MembershipSnapshot(
    MembershipAccessState State,
    long ServerTimeMs,
    long? TrialStartedAtMs,
    long? TrialExpiresAtMs,
    long? PremiumExpiresAtMs,
    string? CurrentDeviceKey,
    int MaxDevices,
    IReadOnlyList<MembershipDevice> Devices)
{
    /// <summary>
    /// Only TrialActive and Premium allow use. Every other state denies it, including Unknown,
    /// TrialExpired and DeviceLimitReached, whatever the expiry timestamps hold.
    /// </summary>
    public bool AllowsFeatureUse =>
        State is MembershipAccessState.TrialActive or MembershipAccessState.Premium;
}

/// <summary>
/// AmountFen counts fen, hundredths of a yuan, while plans price in whole yuan, so the 99-yuan plan
/// corresponds to 9900.
/// </summary>
public sealed record PaymentOrder(
    string Id,
    string PlanCode,
    int AmountFen,
    string CodeUrl,
    PaymentOrderState Status,
    long ExpiresAtMs,
    long? PaidAtMs);
