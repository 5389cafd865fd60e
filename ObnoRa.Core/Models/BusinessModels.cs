/*
 * Display and transport models for paid membership and ID photo generation.
 * PaymentSuccessReceipt.Create turns a payment order and an optional premium expiry into
 * ready-to-show text, IdPhotoSpec holds a fixed table of photo sizes, and the remaining records
 * carry photo options and generated image results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoRa.Core.Models;

public sealed record PaymentSuccessReceipt(
    string PlanTitle,
    string AmountText,
    string ExpiresAtText,
    bool HasConfirmedExpiration)
{
    public static PaymentSuccessReceipt Create(
        PaymentOrder order,
        long? premiumExpiresAtMs,
        TimeZoneInfo? timeZone = null)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Plans match on ServerCode with an ordinal comparison; when no plan matches, the title
        // falls back to the raw PlanCode.
        var plan = MembershipPlan.All.FirstOrDefault(item =>
            string.Equals(item.ServerCode, order.PlanCode, StringComparison.Ordinal));
        var planTitle = plan is null ? order.PlanCode : $"{plan.Title}（{plan.DurationText}）";
        // Decimal division keeps fractions, and "0.##" drops trailing zeros: 1990 fen gives ¥19.9
        // and 2000 gives ¥20.
        var amountText = $"¥{order.AmountFen / 100m:0.##}";
        // With no expiry yet, the receipt shows a syncing notice and HasConfirmedExpiration stays
        // false.
        if (premiumExpiresAtMs is not { } millis)
        {
            return new PaymentSuccessReceipt(
                planTitle,
                amountText,
                "会员到期时间正在同步，请稍后刷新会员状态",
                false);
        }

        var instant = DateTimeOffset.FromUnixTimeMilliseconds(millis);
        // A null timeZone falls back to the machine's local zone.
        var local = timeZone is null ? instant.ToLocalTime() : TimeZoneInfo.ConvertTime(instant, timeZone);
        return new PaymentSuccessReceipt(
            planTitle,
            amountText,
            local.ToString("yyyy-MM-dd HH:mm"),
            true);
    }
}

public sealed record IdPhotoSpec(int Id, string Title, int PixelWidth, int PixelHeight)
{
    public string DisplayTitle => $"{Title} · {PixelWidth} × {PixelHeight} px";

    /// <summary>
    /// Ids are sparse, so look specs up by Id rather than by list index.
    /// </summary>
    public static IReadOnlyList<IdPhotoSpec> All { get; } =
    [
        new(1, "一寸", 295, 413),
        new(2, "二寸", 413, 579),
        new(3, "小二寸", 413, 531),
        new(4, "大一寸", 390, 567),
        new(6, "小一寸", 260, 378),
        new(9, "美国签证", 600, 600),
        new(23, "学信网", 480, 640),
        new(32, "中国护照", 390, 567)
    ];
}

public sealed record IdPhotoOptions(
    IdPhotoOutputMode OutputMode,
    IdPhotoSpec Spec,
    IdPhotoBackground Background,
    IdPhotoRenderStyle RenderStyle,
    int Dpi,
    bool UseHd,
    bool UseBeauty);

public sealed record IdPhotoGeneration(
    Guid RequestId,
    byte[] ImageData,
    string PixelSize,
    string SpecTitle,
    int? QuotaRemaining);

public sealed record ImageGeneration(
    Guid RequestId,
    byte[] ImageData,
    string PixelSize,
    DateTimeOffset ExpiresAt,
    int? QuotaRemaining);
