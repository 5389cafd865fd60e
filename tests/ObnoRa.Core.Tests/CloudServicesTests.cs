/*
 * Runs each of the library's CloudBase clients (sign-in, membership, WeChat payment, media tools
 * and image generation) against the in-memory gateway stub, reading SMS codes from it and using
 * its test-only calls to grant trials and premium, mark orders paid and register share links. Auth
 * builds a sign-in service for a named device over the shared gateway and, unless told otherwise,
 * over the shared token store, so RegisteredAsync leaves that store holding the new account's
 * session. CodeTokenAsync chains the two code steps: it sends a code, reads it back from the
 * gateway by the normalised phone, and trades it for a verification token. xUnit makes a new
 * instance for each test, so every test starts with a fresh gateway and a fresh store.
 */
using CloudBaseGateway;
using ImageMagick;
using ObnoRa.Core.Models;
using ObnoRa.Core.Services;

namespace ObnoRa.Core.Tests;

/// <summary>The library's CloudBase clients, each talking to the gateway stand-in.</summary>
public sealed class CloudServicesTests : IDisposable
{
    /// <summary>
    /// The phone is entered in spaced local form, but the gateway keys codes and users by the
    /// Normalized form, so the client must rewrite it before sending. That is why every gateway
    /// lookup below uses Normalized.
    /// </summary>
    private const string Phone = "138 0013 8000";
    private const string Normalized = "+86 13800138000";
    private const string Password = "secret123";
    private readonly CloudBaseGatewayStub _gateway = new();
    private readonly MemoryTokenStore _store = new();
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Holds the session in one property. A test passes a fresh store to sign in without touching
    /// the shared store that Auth uses by default.
    /// </summary>
    private sealed class MemoryTokenStore : ITokenStore
    {
        public AuthTokens? Tokens { get; private set; }
        public Task<AuthTokens?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Tokens);
        public Task SaveAsync(AuthTokens tokens, CancellationToken cancellationToken = default) { Tokens = tokens; return Task.CompletedTask; }
        public Task RemoveAsync(CancellationToken cancellationToken = default) { Tokens = null; return Task.CompletedTask; }
    }

    private sealed record Device(string DeviceId, string DeviceName) : IDeviceIdentityProvider;

    /// <summary>
    /// Fails every request as if there were no network, to check what a session restore does
    /// offline.
    /// </summary>
    private sealed class OfflineHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("offline");
    }

    /// <summary>
    /// The device name is "PC-" plus the seed, which is how the device test finds device b among
    /// the bound devices.
    /// </summary>
    private CloudBaseAuthService Auth(string device = "a", ITokenStore? store = null, HttpClient? client = null) =>
        new(store ?? _store, new Device(CloudDeviceIdentity.FromPlatformSeed(device), "PC-" + device), client ?? _gateway.CreateClient());

    private async Task<string> CodeTokenAsync(CloudBaseAuthService auth, VerificationTarget target)
    {
        var challenge = await auth.SendVerificationCodeAsync(Phone, target);
        return await auth.VerifyCodeAsync(challenge.Id, _gateway.LastCodeSentTo(Normalized));
    }

    private async Task<CloudBaseAuthService> RegisteredAsync()
    {
        var auth = Auth();
        await auth.RegisterAsync(Phone, await CodeTokenAsync(auth, VerificationTarget.Any), Password);
        return auth;
    }

    /// <summary>A copy of the session saved now, as another start of the app would load it.</summary>
    private async Task<MemoryTokenStore> SavedCopyAsync()
    {
        var copy = new MemoryTokenStore();
        // Puts the same token object into a second store. Later sign-outs or refreshes that
        // replace the shared store's tokens leave this copy on the old session.
        await copy.SaveAsync(_store.Tokens!);
        return copy;
    }

    [Fact]
    public async Task RegisterThenSignInByPasswordAndByCode()
    {
        var registered = await (await RegisteredAsync()).CurrentUserAsync();
        var byPassword = await Auth(store: new MemoryTokenStore()).SignInAsync(Phone, Password);
        var codeAuth = Auth(store: new MemoryTokenStore());
        var byCode = await codeAuth.SignInWithVerificationTokenAsync(await CodeTokenAsync(codeAuth, VerificationTarget.ExistingUser));

        Assert.Equal(Normalized, registered.PhoneNumber);
        Assert.Equal(registered.Subject, byPassword.Subject);
        Assert.Equal(registered.Subject, byCode.Subject);
    }

    [Fact]
    public async Task SavedSessionIsRestoredAndExpiredTokensRefreshed()
    {
        var subject = (await (await RegisteredAsync()).CurrentUserAsync()).Subject;
        // A new service on the shared store restores the session, as a second start of the app
        // would.
        Assert.Equal(subject, (await Auth().RestoreSessionAsync())!.Subject);

        // The gateway forgets every access token but keeps refresh tokens, so the next restore
        // only succeeds through a refresh. The stub deletes a refresh token once it is used, so
        // the later restores work only if this one saved the new token pair into the shared store.
        _gateway.ExpireAccessTokens();
        Assert.Equal(subject, (await Auth().RestoreSessionAsync())!.Subject);

        // A start while offline begins signed out but keeps the session for the next start.
        Assert.Null(await Auth(client: new HttpClient(new OfflineHandler())).RestoreSessionAsync());
        Assert.Equal(subject, (await Auth().RestoreSessionAsync())!.Subject);

        // With a 30-second lifetime, two calls in a row return different access tokens. So the
        // client does not reuse a token this close to expiry and refreshes it instead.
        _gateway.AccessTokenLifetimeSeconds = 30;
        var shortLived = Auth(store: new MemoryTokenStore());
        await shortLived.SignInAsync(Phone, Password);
        var first = await shortLived.GetAuthenticatedContextAsync();
        var second = await shortLived.GetAuthenticatedContextAsync();
        Assert.NotEqual(first.AccessToken, second.AccessToken);
    }

    [Fact]
    public async Task PasswordIsResetByCodeAndChangedBySensitiveCode()
    {
        var auth = await RegisteredAsync();
        // A reset needs no sign-in: the verification token alone names the phone, and the gateway
        // stores new_password on that user.
        await auth.ResetPasswordAsync(Phone, await CodeTokenAsync(auth, VerificationTarget.ExistingUser), "reset4567");
        // Reauthentication stores a one-use code on the user and in the gateway's last-code table;
        // ChangePasswordAsync then sends that code back.
        await auth.SendSensitiveOperationCodeAsync();
        await auth.ChangePasswordAsync("changed890", _gateway.LastCodeSentTo(Normalized));

        Assert.Equal(Normalized, (await Auth(store: new MemoryTokenStore()).SignInAsync(Phone, "changed890")).PhoneNumber);
        // The old password gives invalid_password, not user_not_found, because the account still
        // exists and only its password no longer matches.
        var old = await Assert.ThrowsAsync<CloudServiceException>(() => Auth(store: new MemoryTokenStore()).SignInAsync(Phone, "reset4567"));
        Assert.Equal("invalid_password", old.Code);
    }

    [Fact]
    public async Task SignOutForgetsTheSessionAndDeletionRemovesTheAccount()
    {
        var auth = await RegisteredAsync();
        var beforeSignOut = await SavedCopyAsync();
        // Sign-out drops the current access token and every refresh token of the user, so even the
        // session copied before it cannot be restored.
        await auth.SignOutAsync();
        Assert.Null(_store.Tokens);
        Assert.Null(await Auth(store: beforeSignOut).RestoreSessionAsync());

        // The same service signs in again, which gives a fresh session to copy before the
        // deletion.
        await auth.SignInAsync(Phone, Password);
        var beforeDeletion = await SavedCopyAsync();
        await auth.SendSensitiveOperationCodeAsync();
        await auth.DeleteAccountAsync(_gateway.LastCodeSentTo(Normalized));

        Assert.Null(_store.Tokens);
        Assert.Equal("user_not_found", (await Assert.ThrowsAsync<CloudServiceException>(() => auth.SignInAsync(Phone, Password))).Code);
        // The same phone registered again is a new account; the deleted one's session stays ended.
        await RegisteredAsync();
        // The new account has the same phone, and the gateway's token check looks users up by
        // phone. So this null depends on the deletion having removed the old user's own access and
        // refresh tokens.
        Assert.Null(await Auth(store: beforeDeletion).RestoreSessionAsync());
    }

    [Fact]
    public async Task NewAccountsAreUnpaidUntilTheTestGrantsATrialOrPremium()
    {
        // Each status call also binds the calling device (device a here) as a side effect.
        var membership = new MembershipService(await RegisteredAsync(), _gateway.CreateClient());

        var status = await membership.StatusAsync();
        Assert.Equal(MembershipAccessState.MembershipRequired, status.State);
        Assert.False(status.AllowsFeatureUse);
        // With no trial offered, the start_trial guard fails, so the gateway just reports
        // membershipRequired again.
        Assert.False((await membership.StartTrialIfNeededAsync()).AllowsFeatureUse);

        _gateway.OfferTrial(Normalized);
        Assert.Equal(MembershipAccessState.TrialAvailable, (await membership.StatusAsync()).State);
        var trial = await membership.StartTrialIfNeededAsync();
        Assert.Equal(MembershipAccessState.TrialActive, trial.State);
        // The stub's trial lasts one hour, so it expires 3,600,000 ms after it starts.
        Assert.Equal(trial.TrialStartedAtMs + 3_600_000, trial.TrialExpiresAtMs);

        _gateway.GrantPremium(Normalized, DateTimeOffset.UtcNow.AddDays(30));
        Assert.Equal(MembershipAccessState.Premium, (await membership.StatusAsync()).State);
    }

    [Fact]
    public async Task AFourthDeviceIsRefusedUntilOneIsRevoked()
    {
        await RegisteredAsync();
        _gateway.GrantPremium(Normalized, DateTimeOffset.UtcNow.AddDays(30));
        var devices = new List<MembershipService>();
        // Four services for devices a to d sign in to the same account, each with its own store.
        // Signing in binds no device; the first status call of each service does.
        foreach (var name in new[] { "a", "b", "c", "d" })
        {
            var auth = Auth(name, new MemoryTokenStore());
            await auth.SignInAsync(Phone, Password);
            devices.Add(new MembershipService(auth, _gateway.CreateClient()));
        }
        // These three status calls fill all three device slots.
        foreach (var device in devices.Take(3)) Assert.True((await device.StatusAsync()).AllowsFeatureUse);

        var refused = await devices[3].StatusAsync();
        Assert.Equal(MembershipAccessState.DeviceLimitReached, refused.State);
        Assert.Equal(3, refused.Devices.Count);

        // Device a revokes b, which leaves a and c bound; device d's next status call then takes
        // the freed slot and reports Premium.
        var afterRevoke = await devices[0].RevokeDeviceAsync(refused.Devices.Single(d => d.Name == "PC-b").Key);
        Assert.Equal(2, afterRevoke.Devices.Count);
        Assert.Equal(MembershipAccessState.Premium, (await devices[3].StatusAsync()).State);
    }

    [Fact]
    public async Task OrderIsPaidOnlyWhenTheTestMarksItAndThenExtendsMembership()
    {
        var auth = await RegisteredAsync();
        var payment = new WeChatPaymentService(auth, _gateway.CreateClient());
        var membership = new MembershipService(auth, _gateway.CreateClient());

        var order = await payment.CreateOrderAsync("one_year");
        // one_year costs 9900 fen, which is the plan's price in yuan times 100; every new order
        // starts as pending.
        Assert.Equal((PaymentOrderState.Pending, 9900), (order.Status, order.AmountFen));
        Assert.StartsWith("weixin://wxpay/", order.CodeUrl);
        Assert.Equal(PaymentOrderState.Pending, (await payment.StatusAsync(order.Id)).Status);
        Assert.False((await membership.StatusAsync()).AllowsFeatureUse);

        // Marking the order paid extends membership by the plan's months, counted from now or from
        // the current premium end if that is later.
        _gateway.MarkOrderPaid(order.Id);
        var paid = await payment.StatusAsync(order.Id);
        var status = await membership.StatusAsync();
        var receipt = PaymentSuccessReceipt.Create(paid, status.PremiumExpiresAtMs);

        Assert.Equal(PaymentOrderState.Paid, paid.Status);
        Assert.Equal(MembershipAccessState.Premium, status.State);
        Assert.Equal("一年会员（12 个月）", receipt.PlanTitle);
        Assert.True(receipt.HasConfirmedExpiration);

        var other = await payment.CreateOrderAsync("one_month");
        // Closing changes the status only while the order is still pending.
        Assert.Equal(PaymentOrderState.Closed, (await payment.CloseAsync(other.Id)).Status);
        var late = await payment.CreateOrderAsync("one_month");
        // The gateway only moves the expiry into the past and still answers pending. The stub
        // never sends order_expired, so the payment client must derive that code from the past
        // expiresAtMs.
        _gateway.ExpireOrder(late.Id);
        Assert.Equal("order_expired", (await Assert.ThrowsAsync<CloudServiceException>(() => payment.StatusAsync(late.Id))).Code);
    }

    [Fact]
    public async Task IdPhotoHasTheSpecSizeAndTheAskedBackground()
    {
        var tools = new CloudMediaToolsService(await RegisteredAsync(), _gateway.CreateClient());
        var portrait = _files.Image("portrait.png", 300, 420, "#20C020", (100, 120, 100, 180, "#C03020"));
        var spec = IdPhotoSpec.All[0];
        // An unpaid account gets membership_required with no message from the gateway, so the
        // Chinese text asserted below is the client's own text for that answer.
        var unpaid = await Assert.ThrowsAsync<CloudServiceException>(() => tools.CreateIdPhotoAsync(portrait, new IdPhotoOptions(
            IdPhotoOutputMode.Transparent, spec, IdPhotoBackground.White, IdPhotoRenderStyle.Solid, 300, false, false)));
        Assert.Equal("当前会员或设备无权使用云端媒体服务。", unpaid.Message);

        _gateway.GrantPremium(Normalized, DateTimeOffset.UtcNow.AddDays(30));
        var withBackground = await tools.CreateIdPhotoAsync(portrait, new IdPhotoOptions(
            IdPhotoOutputMode.Background, spec, IdPhotoBackground.Blue, IdPhotoRenderStyle.Solid, 300, false, false));
        var transparent = await tools.CreateIdPhotoAsync(portrait, new IdPhotoOptions(
            IdPhotoOutputMode.Transparent, spec, IdPhotoBackground.White, IdPhotoRenderStyle.Solid, 300, false, false));

        using var image = new MagickImage(withBackground.ImageData);
        // 295×413 is the first spec's pixel size; the gateway scales the upload to cover it and
        // crops the centre.
        Assert.Equal((295u, 413u), (image.Width, image.Height));
        // The green backdrop matches the upload's top-left pixel within the stub's colour fuzz, so
        // it is keyed out and the corner shows the blue canvas.
        Assert.Equal(new MagickColor("#438CED"), TestFiles.PixelAt(withBackground.ImageData, 3, 3));
        // The portrait is uploaded as JPEG, so its colour comes back close, not exact.
        var face = TestFiles.PixelAt(withBackground.ImageData, 147, 206);
        Assert.True(face.R > 170 && face.G < 80);
        // In transparent mode the canvas has no colour, so the keyed-out corner has alpha 0 while
        // the centre of the figure stays opaque.
        Assert.Equal(0, TestFiles.PixelAt(transparent.ImageData, 3, 3).A);
        Assert.Equal(255, TestFiles.PixelAt(transparent.ImageData, 147, 206).A);
    }

    [Fact]
    public async Task ShareLinkResolvesOnlyToWhatWasRegistered()
    {
        var tools = new CloudMediaToolsService(await RegisteredAsync(), _gateway.CreateClient());
        _gateway.GrantPremium(Normalized, DateTimeOffset.UtcNow.AddDays(30));
        _gateway.RegisterShareLink(new Uri("https://v.douyin.com/abc/"), new Uri("https://cdn.example.com/v/abc.mp4"), "标题");

        var resolved = await tools.ResolveShareLinkAsync(new Uri("https://v.douyin.com/abc/"));
        // Only the URL given to RegisterShareLink resolves. Any other share URL makes the gateway
        // answer with ok set to false, which the client turns into an exception.
        Assert.Equal([new Uri("https://cdn.example.com/v/abc.mp4")], resolved.MediaUrls);
        Assert.Equal("标题", resolved.Title);
        await Assert.ThrowsAsync<CloudServiceException>(() => tools.ResolveShareLinkAsync(new Uri("https://v.douyin.com/other/")));
    }

    [Fact]
    public async Task TextToImageDrawsTheAskedRatioFromTheReferenceImage()
    {
        var generator = new WanImageGenerationService(await RegisteredAsync(), _gateway.CreateClient());
        _gateway.GrantPremium(Normalized, DateTimeOffset.UtcNow.AddDays(30));
        var reference = WanReferenceImageProcessor.MakeSafeJpeg(_files.Image("ref.png", 400, 400, "#E01010"));

        // 16:9 gives a width of 1024 and a height of 1024×9/16 = 576. With no reference image, the
        // gateway fills a plain colour derived from the prompt and style.
        var plain = await generator.GenerateAsync("雪山下的湖泊", "16:9", "自然");
        // 3:4 gives a width of 1024×3/4 = 768 and a height of 1024. The red reference is scaled
        // and cropped to fill that size, so its centre stays red.
        var guided = await generator.GenerateAsync("同一只猫", "3:4", "简洁", reference.JpegData);

        Assert.Equal("1024*576", plain.PixelSize);
        using var guidedImage = new MagickImage(guided.ImageData);
        Assert.Equal((768u, 1024u), (guidedImage.Width, guidedImage.Height));
        Assert.True(TestFiles.PixelAt(guided.ImageData, 384, 512).R > 200);
        Assert.True(plain.ExpiresAt > DateTimeOffset.UtcNow);
        // The gateway would accept a prompt that is blank after trimming, so this exception comes
        // from the client rejecting it.
        await Assert.ThrowsAsync<CloudServiceException>(() => generator.GenerateAsync(" ", "16:9", "自然"));
    }

    [Fact]
    public async Task ErrorsCarryTheCodesTheClientsMap()
    {
        var auth = await RegisteredAsync();
        var challenge = await auth.SendVerificationCodeAsync(Phone, VerificationTarget.Any);
        // Picks a code that is sure to differ from the one that was sent.
        string wrong = _gateway.LastCodeSentTo(Normalized) == "000000" ? "111111" : "000000";

        // Even a wrong code removes the challenge in the gateway, so the challenge cannot be tried
        // again.
        Assert.Equal("invalid_verification_code", (await Assert.ThrowsAsync<CloudServiceException>(() => auth.VerifyCodeAsync(challenge.Id, wrong))).Code);
        Assert.Equal("user_already_exists", (await Assert.ThrowsAsync<CloudServiceException>(async () =>
            await auth.RegisterAsync(Phone, await CodeTokenAsync(auth, VerificationTarget.Any), Password))).Code);

        _gateway.ExpireAccessTokens();
        // For the same 401 answer, CurrentUserAsync reports the gateway's own error code, while
        // the membership client reports the HTTP status as http_401.
        Assert.Equal("unauthenticated", (await Assert.ThrowsAsync<CloudServiceException>(() => auth.CurrentUserAsync())).Code);
        Assert.Equal("http_401", (await Assert.ThrowsAsync<CloudServiceException>(() =>
            new MembershipService(auth, _gateway.CreateClient()).StatusAsync())).Code);
    }
}
