/*
 * Builds an account label from an optional profile, preferring phone number, then username, then
 * subject; long digit runs are masked and other long text is shortened.
 */
namespace ObnoRa.Core.Services;

/// <summary>
/// 账户区：手机号掩码展示。
/// 没有可掩码的号码时，其他用户名保留短形，过长的截短展示。
/// </summary>
public static class AccountDisplayFormatter
{
    /// <summary>取手机号、用户名或主体标识生成展示名；数字不少于 11 位时按号码掩码展示。</summary>
    public static string DisplayName(Models.UserProfile? profile)
    {
        if (profile is null)
        {
            return "账户与会员";
        }
        // 取数字序列的末 11 位作为号码，只显示前 3 位和后 4 位
        string value = profile.PhoneNumber ?? profile.Username ?? profile.Subject;
        // Digits come from whichever value was chosen, so a username with 11 or more digits is
        // masked too.
        string digits = new(value.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length >= 11)
        {
            string tail = digits[^11..];
            return $"{tail[..3]}····{tail[^4..]}";
        }
        return value.Length <= 14 ? value : value[..6] + "…" + value[^4..];
    }
}
