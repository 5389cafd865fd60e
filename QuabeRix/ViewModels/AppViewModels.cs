/*
 * View models for the account page, the tool home screen and a job queue. AccountViewModel sends
 * sign-in, membership and payment calls to AppServices through RunAsync. RunAsync ignores calls
 * made while another is running, sets IsBusy and turns exceptions into StatusMessage text. After
 * each change it raises change events for the derived display strings and gives the profile back
 * to AppServices. For payment, CreatePaymentAsync first saves the current premium expiry, and
 * RefreshOrderAsync reads the order; once it is paid, membership is re-read until that expiry
 * grows. The three tool classes build fixed cards and brushes from ToolCatalog and RainbowPalette,
 * and ProcessingQueueManager keeps jobs newest first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;
using ObnoRa.Core.Models;
using QuabeRix.Services;
using System.Linq;

namespace QuabeRix.ViewModels;

public sealed class AccountViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Set by SendCodeAsync and read by VerifyCurrentCodeAsync, which throws when no code has been
    /// sent yet.
    /// </summary>
    private VerificationChallenge? _challenge;
    private UserProfile? _profile;
    private MembershipSnapshot? _membership;
    private PaymentOrder? _currentOrder;
    /// <summary>
    /// The premium expiry saved when an order is created; RefreshMembershipAfterPaymentAsync
    /// compares later snapshots against it to tell whether the payment has taken effect.
    /// </summary>
    private long? _premiumExpiresAtBeforePayment;
    /// <summary>
    /// Holds a value only once a refreshed snapshot shows a newer expiry than the saved one; while
    /// null, the payment status text and the receipt have no confirmed date.
    /// </summary>
    private long? _confirmedPaymentExpiresAtMs;
    private bool _isBusy;
    /// <summary>
    /// False while a saved login is still being restored; IsRestoringAccount and IsSignedOut read
    /// it so the signed-out form is hidden until restore finishes.
    /// </summary>
    private bool _isAccountReady;
    private string _phone = string.Empty;
    private string _verificationCode = string.Empty;
    private string _statusMessage = "正在恢复登录状态…";

    public AccountViewModel(AppServices services)
    {
        _services = services;
        _profile = services.CurrentUser;
        // When AppServices already holds a user, the view model starts ready and never shows the
        // restoring state.
        _isAccountReady = _profile is not null;
        if (_profile is not null)
        {
            _phone = _profile.PhoneNumber ?? string.Empty;
        }
    }

    public ObservableCollection<MembershipDevice> Devices { get; } = new();
    public IReadOnlyList<MembershipPlan> Plans => MembershipPlan.All;

    public string Phone
    {
        get => _phone;
        set => SetProperty(ref _phone, value);
    }

    public string VerificationCode
    {
        get => _verificationCode;
        set => SetProperty(ref _verificationCode, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // IsNotBusy is computed from IsBusy, so it needs its own change event, raised only
            // when the value really changes.
            if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(IsNotBusy));
        }
    }

    public bool IsNotBusy => !IsBusy;
    public bool IsSignedIn => _profile is not null;
    /// <summary>
    /// During restore the profile is still null, so IsSignedIn and IsSignedOut are both false and
    /// neither form is shown.
    /// </summary>
    public bool IsSignedOut => _isAccountReady && !IsSignedIn;
    public bool IsRestoringAccount => !_isAccountReady;
    public string AccountPageTitle => IsSignedIn ? "账户与会员" : "注册或登录水铭印";
    public string AccountPageSubtitle => IsSignedIn
        ? $"当前已登录 {AccountSummary}，可在这里查看会员、续费充值、设备与账户安全。"
        : "注册或登录后可在首次真正处理时启动一次性的 1 小时免费体验。";
    /// <summary>
    /// Picks the first value set, in this order: phone number, username, then subject.
    /// </summary>
    public string AccountSummary => _profile is null ? "未登录" : _profile.PhoneNumber ?? _profile.Username ?? _profile.Subject;

    /// <summary>
    /// A null snapshot gives a null State, which falls to the default arm; the other arms can use
    /// _membership because a non-null State means a non-null snapshot.
    /// </summary>
    public string MembershipSummary => _membership?.State switch
    {
            MembershipAccessState.Premium => $"会员有效至 {FormatDate(_membership.PremiumExpiresAtMs)}",
            MembershipAccessState.TrialActive => $"免费体验至 {FormatDate(_membership.TrialExpiresAtMs)}",
            MembershipAccessState.TrialAvailable => "可领取一次 60 分钟免费体验",
            MembershipAccessState.DeviceLimitReached => "已达到设备上限",
            MembershipAccessState.TrialExpired => "免费体验已结束",
            MembershipAccessState.TrialUnavailable => "此设备不能再次领取体验",
            _ => "尚未获取会员状态"
        };

    public string MembershipStateTitle => _membership?.State switch
    {
            MembershipAccessState.Premium => "水铭印会员",
            MembershipAccessState.TrialActive => "免费体验中",
            MembershipAccessState.TrialAvailable => "可领取免费体验",
            MembershipAccessState.DeviceLimitReached => "设备数量已达上限",
            MembershipAccessState.TrialExpired => "体验已结束",
            MembershipAccessState.TrialUnavailable => "需要开通会员",
            _ => "正在获取会员状态"
        };

    /// <summary>
    /// The device-limit text counts the devices in the snapshot rather than the Devices collection,
    /// though UpdateDevices fills both from the same data.
    /// </summary>
    public string MembershipStateDetail => _membership?.State switch
    {
            MembershipAccessState.Premium => $"全部会员功能可用，有效期至 {FormatDate(_membership.PremiumExpiresAtMs)}。",
            MembershipAccessState.TrialActive => $"当前设备可使用全部功能，体验至 {FormatDate(_membership.TrialExpiresAtMs)}。",
            MembershipAccessState.TrialAvailable => "当前账户可领取一次 60 分钟完整功能体验。",
            MembershipAccessState.DeviceLimitReached => $"当前已绑定 {_membership.Devices.Count} 台设备，请先解绑旧设备。",
            MembershipAccessState.TrialExpired => "免费体验已结束，开通会员后可继续处理图片与视频。",
            MembershipAccessState.TrialUnavailable => "此设备不能重复领取体验，开通会员后即可继续使用。",
            _ => "会员状态暂未返回，可以刷新或直接选择下方套餐。"
        };

    /// <summary>
    /// Every state other than premium, trial active and trial available shows the same
    /// not-activated badge.
    /// </summary>
    public string MembershipBadge => _membership?.State switch
    {
            MembershipAccessState.Premium => "会员有效",
            MembershipAccessState.TrialActive => "体验中",
            MembershipAccessState.TrialAvailable => "可体验",
            _ => "未开通"
        };

    public string DeviceUsageSummary => _membership is null
        ? "正在获取设备信息"
        : $"已绑定 {_membership.Devices.Count} / {_membership.MaxDevices} 台设备";

    public bool CanStartTrial => _membership?.State == MembershipAccessState.TrialAvailable;

    public PaymentOrder? CurrentOrder
    {
        get => _currentOrder;
        private set => SetProperty(ref _currentOrder, value);
    }

    /// <summary>
    /// SetAccountReady runs after RunAsync. This keeps the view ready even when the restore threw,
    /// or was skipped because another operation was busy.
    /// </summary>
    public async Task RestoreAsync()
    {
        await RunAsync(async () =>
        {
            _profile = await _services.RestoreAccountAsync();
            _isAccountReady = true;
            NotifyAccountChanged();
            if (_profile is null)
            {
                StatusMessage = "请登录或注册水铭印账户。";
                return;
            }
            // A failed membership read here only changes the message and does not undo the
            // restored login.
            await RefreshMembershipAfterAuthenticationAsync("登录状态已安全恢复。");
        });
        SetAccountReady();
    }

    public Task<bool> SignInAsync(string password) =>
        AuthenticateAsync(
            () => _services.Auth.SignInAsync(Phone, password),
            "登录成功。");

    /// <summary>
    /// Two steps: first the entered code is turned into a token through the saved challenge, then
    /// that token signs the user in.
    /// </summary>
    public Task<bool> SignInWithCodeAsync() => AuthenticateAsync(async () =>
    {
        var token = await VerifyCurrentCodeAsync();
        return await _services.Auth.SignInWithVerificationTokenAsync(token);
    }, "验证码登录成功。");

    /// <summary>
    /// The challenge saved here is reused by every later code check until another code is sent.
    /// </summary>
    public async Task SendCodeAsync(VerificationTarget target)
    {
        await RunAsync(async () =>
        {
            _challenge = await _services.Auth.SendVerificationCodeAsync(Phone, target);
            StatusMessage = $"验证码已发送，有效期约 {_challenge.ExpiresIn} 秒。";
        });
    }

    public Task<bool> RegisterAsync(string password, string confirmation)
    {
        // The passwords are compared before RunAsync runs, so a mismatch returns false right away,
        // with no service call and no change to IsBusy.
        if (password != confirmation)
        {
            StatusMessage = "两次输入的密码不一致。";
            return Task.FromResult(false);
        }

        return AuthenticateAsync(async () =>
        {
            var token = await VerifyCurrentCodeAsync();
            return await _services.Auth.RegisterAsync(Phone, token, password);
        }, "注册并登录成功。");
    }

    public Task<bool> ResetPasswordAsync(string newPassword, string confirmation)
    {
        if (newPassword != confirmation)
        {
            StatusMessage = "两次输入的新密码不一致。";
            return Task.FromResult(false);
        }

        return AuthenticateAsync(async () =>
        {
            var token = await VerifyCurrentCodeAsync();
            return await _services.Auth.ResetPasswordAsync(Phone, token, newPassword);
        }, "密码已重置并重新登录成功。");
    }

    public async Task RefreshMembershipAsync()
    {
        await RunAsync(async () =>
        {
            await RefreshMembershipCoreAsync();
            StatusMessage = "账户与会员状态已刷新。";
        });
    }

    /// <summary>
    /// Replaces the whole snapshot with the one the service returns and rebuilds Devices from it.
    /// </summary>
    public async Task StartTrialAsync()
    {
        await RunAsync(async () =>
        {
            _membership = await _services.Membership.StartTrialIfNeededAsync();
            UpdateDevices();
            StatusMessage = "免费体验状态已更新。";
            NotifyMembershipChanged();
        });
    }

    /// <summary>
    /// The server's reply to the unbind becomes the new snapshot, so the device list and the counts
    /// reflect the unbind.
    /// </summary>
    public async Task RevokeDeviceAsync(string key)
    {
        await RunAsync(async () =>
        {
            _membership = await _services.Membership.RevokeDeviceAsync(key);
            UpdateDevices();
            StatusMessage = "设备已解绑。";
            NotifyMembershipChanged();
        });
    }

    /// <summary>
    /// The expiry is saved before the order is created, so a later increase can be credited to this
    /// payment. Returns null when the call was skipped as busy or when it failed.
    /// </summary>
    public async Task<PaymentOrder?> CreatePaymentAsync(MembershipPlan plan)
    {
        PaymentOrder? result = null;
        await RunAsync(async () =>
        {
            _premiumExpiresAtBeforePayment = _membership?.PremiumExpiresAtMs;
            _confirmedPaymentExpiresAtMs = null;
            var order = await _services.Payment.CreateOrderAsync(plan.ServerCode);
            result = order;
            CurrentOrder = order;
            StatusMessage = "请使用微信扫描二维码；支付完成后会自动刷新会员状态。";
        });
        return result;
    }

    /// <summary>
    /// Not wrapped in RunAsync, so IsBusy is left alone and exceptions, including cancellation,
    /// reach the caller. Returns null when no order exists.
    /// </summary>
    public async Task<PaymentOrder?> RefreshOrderAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentOrder is null) return null;
        var order = await _services.Payment.StatusAsync(CurrentOrder.Id, cancellationToken);
        CurrentOrder = order;
        if (order.Status == PaymentOrderState.Paid)
        {
            await RefreshMembershipAfterPaymentAsync(cancellationToken);
            // The message depends on whether the retry loop saw the expiry grow within its
            // attempts.
            StatusMessage = _confirmedPaymentExpiresAtMs is { } expiresAt
                ? $"支付成功，会员有效期已延长至 {FormatDate(expiresAt)}。"
                : "支付成功，会员到期时间正在同步，请稍后刷新。";
        }
        else if (order.Status is PaymentOrderState.Closed or PaymentOrderState.Failed)
            StatusMessage = "订单已关闭或支付失败，请重新创建。";
        return order;
    }

    /// <summary>
    /// The receipt gets the confirmed expiry, which may still be null if the retry loop never saw
    /// it grow.
    /// </summary>
    public PaymentSuccessReceipt CreatePaymentSuccessReceipt(PaymentOrder order) =>
        PaymentSuccessReceipt.Create(order, _confirmedPaymentExpiresAtMs);

    public async Task SendSensitiveCodeAsync()
    {
        await RunAsync(async () =>
        {
            await _services.Auth.SendSensitiveOperationCodeAsync();
            StatusMessage = "敏感操作验证码已发送到绑定手机。";
        });
    }

    /// <summary>
    /// Sends the VerificationCode field, which should hold the code from SendSensitiveCodeAsync.
    /// </summary>
    public async Task ChangePasswordAsync(string newPassword, string confirmation)
    {
        if (newPassword != confirmation)
        {
            StatusMessage = "两次输入的新密码不一致。";
            return;
        }
        await RunAsync(async () =>
        {
            await _services.Auth.ChangePasswordAsync(newPassword, VerificationCode);
            StatusMessage = "密码已修改。";
        });
    }

    public async Task DeleteAccountAsync()
    {
        await RunAsync(async () =>
        {
            // Local state is cleared only after the service call succeeds; when it throws,
            // RunAsync shows the error and the account stays signed in here.
            await _services.Auth.DeleteAccountAsync(VerificationCode);
            _profile = null;
            _membership = null;
            _isAccountReady = true;
            Devices.Clear();
            StatusMessage = "账户已注销，本机登录凭据已清除。";
            NotifyAccountChanged();
        });
    }

    /// <summary>
    /// Besides the profile and membership, this also clears the order and both payment expiries, so
    /// no payment data remains once the user is signed out.
    /// </summary>
    public async Task SignOutAsync()
    {
        await RunAsync(async () =>
        {
            await _services.Auth.SignOutAsync();
            _profile = null;
            _membership = null;
            _isAccountReady = true;
            Devices.Clear();
            CurrentOrder = null;
            _premiumExpiresAtBeforePayment = null;
            _confirmedPaymentExpiresAtMs = null;
            StatusMessage = "已退出登录并清除本机凭据。";
            NotifyAccountChanged();
        });
    }

    /// <summary>
    /// The exception thrown here is a CloudServiceException, so RunAsync shows its message as it
    /// is.
    /// </summary>
    private async Task<string> VerifyCurrentCodeAsync()
    {
        if (_challenge is null) throw new CloudServiceException("missing_challenge", "请先发送验证码。");
        return await _services.Auth.VerifyCodeAsync(_challenge.Id, VerificationCode);
    }

    private async Task RefreshMembershipCoreAsync(CancellationToken cancellationToken = default)
    {
        _membership = await _services.Membership.StatusAsync(cancellationToken);
        UpdateDevices();
        NotifyMembershipChanged();
    }

    /// <summary>
    /// Up to five reads with 700 ms pauses between them, four pauses in all. With no earlier
    /// expiry, any expiry counts. Otherwise it must be strictly greater: with a saved 1000, a read
    /// of 1000 retries and a read of 2000 confirms.
    /// </summary>
    private async Task RefreshMembershipAfterPaymentAsync(CancellationToken cancellationToken)
    {
        const int maximumAttempts = 5;
        for (var attempt = 0; attempt < maximumAttempts; attempt++)
        {
            await RefreshMembershipCoreAsync(cancellationToken);
            if (_membership?.PremiumExpiresAtMs is { } premiumExpiresAt &&
                (_premiumExpiresAtBeforePayment is null || premiumExpiresAt > _premiumExpiresAtBeforePayment))
            {
                _confirmedPaymentExpiresAtMs = premiumExpiresAt;
                return;
            }
            if (attempt + 1 < maximumAttempts)
                await Task.Delay(TimeSpan.FromMilliseconds(700), cancellationToken);
        }
    }

    /// <summary>
    /// Returns true as soon as sign-in succeeded, even when the membership read then failed;
    /// returns false when authenticate threw or the call was skipped as busy.
    /// </summary>
    private async Task<bool> AuthenticateAsync(Func<Task<UserProfile>> authenticate, string successMessage)
    {
        var authenticated = false;
        await RunAsync(async () =>
        {
            _profile = await authenticate();
            _isAccountReady = true;
            authenticated = true;
            NotifyAccountChanged();
            // The profile is saved and announced before membership is read, so the UI shows the
            // user as signed in while the read is still running.
            await RefreshMembershipAfterAuthenticationAsync(successMessage);
        });
        return authenticated;
    }

    /// <summary>
    /// Catches its own failures, so a membership error adds a note to the success message instead
    /// of replacing it.
    /// </summary>
    private async Task RefreshMembershipAfterAuthenticationAsync(string successMessage)
    {
        try
        {
            await RefreshMembershipCoreAsync();
            StatusMessage = successMessage;
        }
        catch (Exception exception)
        {
            StatusMessage = $"{successMessage} 会员状态暂未刷新：{UserMessage(exception)}";
        }
    }

    /// <summary>
    /// Rebuilds the collection in place, so bound lists keep the same instance; a null snapshot
    /// leaves it empty.
    /// </summary>
    private void UpdateDevices()
    {
        Devices.Clear();
        if (_membership is null) return;
        foreach (var device in _membership.Devices) Devices.Add(device);
    }

    /// <summary>
    /// A call made while another is running returns at once without running, and the caller cannot
    /// tell it was skipped. Every exception ends here as StatusMessage text.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (IsBusy) return;
        IsBusy = true;
        try { await operation(); }
        catch (Exception exception) { StatusMessage = UserMessage(exception); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Updates the shared user in AppServices before raising the events. The membership events are
    /// raised too, because the membership strings also depend on the account.
    /// </summary>
    private void NotifyAccountChanged()
    {
        _services.UpdateCurrentUser(_profile);
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(IsSignedOut));
        OnPropertyChanged(nameof(IsRestoringAccount));
        OnPropertyChanged(nameof(AccountSummary));
        OnPropertyChanged(nameof(AccountPageTitle));
        OnPropertyChanged(nameof(AccountPageSubtitle));
        NotifyMembershipChanged();
    }

    private void NotifyMembershipChanged()
    {
        OnPropertyChanged(nameof(MembershipSummary));
        OnPropertyChanged(nameof(MembershipStateTitle));
        OnPropertyChanged(nameof(MembershipStateDetail));
        OnPropertyChanged(nameof(MembershipBadge));
        OnPropertyChanged(nameof(DeviceUsageSummary));
        OnPropertyChanged(nameof(CanStartTrial));
    }

    /// <summary>
    /// Raises events only when readiness actually changes, so calling it after a restore that
    /// already set the flag has no effect.
    /// </summary>
    private void SetAccountReady()
    {
        if (_isAccountReady) return;
        _isAccountReady = true;
        OnPropertyChanged(nameof(IsSignedOut));
        OnPropertyChanged(nameof(IsRestoringAccount));
    }

    /// <summary>
    /// Service errors keep their own text, network failures get a fixed hint, and all others are
    /// wrapped with their raw message.
    /// </summary>
    private static string UserMessage(Exception exception) => exception switch
    {
        CloudServiceException cloud => cloud.Message,
        HttpRequestException => "网络不可用或账户服务器无法连接，请检查网络后重试。",
        _ => $"账户操作失败：{exception.Message}"
    };

    /// <summary>
    /// Null gives a placeholder; otherwise Unix milliseconds are shown in the local time zone with
    /// minute precision.
    /// </summary>
    private static string FormatDate(long? milliseconds)
    {
        if (milliseconds is not { } value) return "未知";
        return DateTimeOffset.FromUnixTimeMilliseconds(value).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }
}

/// <summary>
/// Three fixed featured tools, plus one section for every ToolCategory value, including categories
/// with no tools.
/// </summary>
public sealed class HomeViewModel
{
    public IReadOnlyList<ToolCardViewModel> Featured { get; }
    public IReadOnlyList<ToolSectionViewModel> Sections { get; }

    public HomeViewModel()
    {
        Featured =
        [
            new(ToolCatalog.Get(ToolId.TextToImage)),
            new(ToolCatalog.Get(ToolId.IdPhoto)),
            new(ToolCatalog.Get(ToolId.VideoRemoval))
        ];

        Sections = Enum.GetValues<ToolCategory>()
            .Select(category => new ToolSectionViewModel(category))
            .ToArray();
    }
}

/// <summary>
/// The title, glyph, brushes and tool cards are all created once, in the constructor, from the
/// category.
/// </summary>
public sealed class ToolSectionViewModel
{
    public ToolSectionViewModel(ToolCategory category)
    {
        Title = ToolCatalog.CategoryTitle(category);
        Glyph = Design.RainbowPalette.CategoryGlyph(category);
        var accent = Design.RainbowPalette.CategoryAccent(category);
        AccentBrush = Design.RainbowPalette.Accent(accent);
        IconBackgroundBrush = Design.RainbowPalette.IconBackground(accent);
        Tools = ToolCatalog.InCategory(category).Select(tool => new ToolCardViewModel(tool)).ToArray();
    }

    public string Title { get; }
    public string Glyph { get; }
    public Brush AccentBrush { get; }
    public Brush IconBackgroundBrush { get; }
    public IReadOnlyList<ToolCardViewModel> Tools { get; }
}

/// <summary>
/// The text properties read the definition each time they are read, while the four brushes are made
/// once in the constructor.
/// </summary>
public sealed class ToolCardViewModel
{
    private readonly ToolDefinition _definition;

    public ToolCardViewModel(ToolDefinition definition)
    {
        _definition = definition;
        AccentBrush = Design.RainbowPalette.Accent(definition.Accent);
        IconBackgroundBrush = Design.RainbowPalette.IconBackground(definition.Accent);
        CardBackgroundBrush = Design.RainbowPalette.SoftGradient(definition.Accent);
        CardBorderBrush = Design.RainbowPalette.Border(definition.Accent);
    }

    public ToolId Id => _definition.Id;
    public string Title => _definition.Title;
    public string Subtitle => _definition.Subtitle;
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(_definition.Subtitle);
    public string Glyph => _definition.Glyph;
    public string Category => ToolCatalog.CategoryTitle(_definition.Category);
    /// <summary>
    /// Any availability other than LocalReady shows the online-service label.
    /// </summary>
    public string Availability => _definition.Availability == CapabilityAvailability.LocalReady ? "本地处理" : "联网服务";
    /// <summary>
    /// Only text-to-image and video removal get a shorter featured title; every other tool keeps
    /// its normal title.
    /// </summary>
    public string FeaturedTitle => _definition.Id switch
    {
        ToolId.TextToImage => "文字生图片",
        ToolId.VideoRemoval => "视频去水印",
        _ => _definition.Title
    };
    /// <summary>
    /// IdPhoto gets its own detail text but keeps its normal title, because FeaturedTitle has
    /// no case for it.
    /// </summary>
    public string FeaturedDetail => _definition.Id switch
    {
        ToolId.TextToImage => "输入描述，生成想要的画面",
        ToolId.IdPhoto => "设置尺寸、背景色并导出",
        ToolId.VideoRemoval => "选择视频，处理固定水印区域",
        _ => _definition.Subtitle
    };
    public Brush AccentBrush { get; }
    public Brush IconBackgroundBrush { get; }
    public Brush CardBackgroundBrush { get; }
    public Brush CardBorderBrush { get; }
}

/// <summary>
/// Jobs is the queue's observable list; Create adds each new job and ClearFinished removes the
/// finished ones.
/// </summary>
public sealed class ProcessingQueueManager
{
    public ObservableCollection<ProcessingJobViewModel> Jobs { get; } = new();

    public ProcessingJobViewModel Create(string title, string sourceName)
    {
        var job = new ProcessingJobViewModel(title, sourceName);
        // Adding at index 0 puts the newest job at the top of the list.
        Jobs.Insert(0, job);
        return job;
    }

    public void ClearFinished()
    {
        // Matching jobs are first copied into an array, because removing items from an
        // ObservableCollection while enumerating it throws.
        foreach (var job in Jobs.Where(job => job.Phase is JobPhase.Completed or JobPhase.Failed or JobPhase.Cancelled).ToArray())
        {
            Jobs.Remove(job);
        }
    }
}
