using ObnoRa.Core.Models;
using ObnoRa.Core.Services;
using QuabeRix.ViewModels;

namespace QuabeRix.Services;

/// <summary>
/// Creates the library's services once for the whole app and hands them to the pages and view
/// models. It also keeps the signed-in user and the access check every processing run passes
/// first.
/// </summary>
public sealed class AppServices
{
    private readonly Dictionary<ToolId, ToolWorkspaceViewModel> _workspaces = [];

    public AppServices()
    {
        Auth = new CloudBaseAuthService(new WindowsDpapiTokenStore(), new WindowsDeviceIdentityProvider());
        Membership = new MembershipService(Auth);
        Payment = new WeChatPaymentService(Auth);
        CloudMediaTools = new CloudMediaToolsService(Auth);
        ImageGeneration = new WanImageGenerationService(Auth);
    }

    public AppSettingsService Settings { get; } = new();
    public ProcessingQueueManager Queue { get; } = new();
    public ImageProcessingService Images { get; } = new();
    public SafeFileExportService Exporter { get; } = new();
    public FfmpegMediaService Ffmpeg { get; } = new();
    public LinkMediaExtractionService LinkMedia { get; } = new();
    public WindowsOcrService Ocr { get; } = new();
    public CloudBaseAuthService Auth { get; }
    public MembershipService Membership { get; }
    public WeChatPaymentService Payment { get; }
    public CloudMediaToolsService CloudMediaTools { get; }
    public WanImageGenerationService ImageGeneration { get; }

    public UserProfile? CurrentUser { get; private set; }

    /// <summary>Raised with the new profile, or null after sign-out; may come off the UI thread.</summary>
    public event Action<UserProfile?>? CurrentUserChanged;

    public void UpdateCurrentUser(UserProfile? profile)
    {
        if (Equals(CurrentUser, profile)) return;
        CurrentUser = profile;
        CurrentUserChanged?.Invoke(profile);
    }

    public async Task<UserProfile?> RestoreAccountAsync(CancellationToken cancellationToken = default)
    {
        var profile = await Auth.RestoreSessionAsync(cancellationToken);
        UpdateCurrentUser(profile);
        return profile;
    }

    /// <summary>
    /// Every run needs a signed-in account whose membership allows use. The one-time trial starts
    /// here, at the first real processing run, as the account page promises.
    /// </summary>
    public async Task EnsureProcessingAccessAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentUser is null)
            throw new CloudServiceException("not_signed_in", "请先在“账户与会员”中注册或登录水铭印账户，再开始处理。");
        var membership = await Membership.StatusAsync(cancellationToken);
        if (membership.State == MembershipAccessState.TrialAvailable)
            membership = await Membership.StartTrialIfNeededAsync(cancellationToken);
        if (!membership.AllowsFeatureUse)
            throw new CloudServiceException("membership_required", membership.State switch
            {
                MembershipAccessState.DeviceLimitReached => "该账户已经绑定 3 台设备。请在会员中心解除一台旧设备后重试。",
                MembershipAccessState.TrialExpired => "一次性的 1 小时免费体验已经结束，请开通会员后继续使用。",
                _ => "当前账户没有可用的会员或免费体验，请在“账户与会员”中开通会员后继续使用。"
            });
    }

    /// <summary>Each tool keeps one workspace, so its inputs and results survive navigation.</summary>
    public ToolWorkspaceViewModel GetToolWorkspace(ToolId toolId)
    {
        if (!_workspaces.TryGetValue(toolId, out var workspace))
        {
            workspace = new ToolWorkspaceViewModel(toolId, this);
            _workspaces[toolId] = workspace;
        }
        return workspace;
    }
}
