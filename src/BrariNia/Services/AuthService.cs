/*
 * Manages the signed-in session: logins go through ApiService, the resulting Session is stored in
 * SettingsService, and later verify or refresh calls merge server user data over the stored user.
 * Each user object taken from the server goes through IsLowPrivilegedPlatformUser first, which
 * rejects the login or clears the session on a disallowed role or type. The class also keeps the
 * audio lease in RecorderHolder and a usage heartbeat: StartUsageAsync gets a lease and starts a
 * two-minute timer, ticks renew the lease and report usage, and StopUsageAsync or Logout report a
 * stop. Several async methods re-read LoginToken after awaiting the server and discard responses
 * that outlive their session.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BrariNia.Models;
using System;
using App.Audio;

namespace BrariNia.Services;

/// <summary>
/// 认证服务
/// </summary>
public class AuthService
{
    public const string SessionCodeValid = "OK";
    public const string SessionCodeNoAccess = "no_access";
    public const string SessionCodeInvalid = "session_invalid";
    public const string SessionCodeLoggedOut = "logged_out";
    public const string SessionCodeDeviceConflict = "device_conflict";
    public const string SessionCodeConnectionError = "connection_error";
    public const string SessionCodeServerError = "server_error";
    public const string SessionCodeAccountBanned = "account_blocked";

    private readonly ApiService _api;
    private readonly SettingsService _settings;
    /// <summary>
    /// Single-slot gate that serializes the heartbeat sends made by StartUsageAsync,
    /// StopUsageAsync, timer ticks and the logout task, so their start and stop heartbeats do not
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _usageHeartbeatGate = new(1, 1);
    /// <summary>
    /// Null when no usage is tracked; replaced in StartUsageAsync and disposed in StopUsageAsync
    /// and Logout.
    /// </summary>
    private Timer? _usageHeartbeatTimer;
    /// <summary>
    /// Product whose usage is currently reported; while it is null a timer tick sends nothing.
    /// </summary>
    private string? _activeUsageProduct;
    /// <summary>
    /// Set by the low-privilege checks and read by RequireActiveSessionAsync to explain why a
    /// session ended.
    /// </summary>
    private string? _lastSecurityAlertMessage = L.T("AuthService.__T_0");

    public User? CurrentUser => _settings.CurrentSession?.User;
    public string? Token => _settings.CurrentSession?.Token;
    /// <summary>
    /// Token and LoginToken read the same session; the login and register methods store the same
    /// server token in both.
    /// </summary>
    public string? LoginToken => _settings.CurrentSession?.LoginToken;
    internal string VideoServerOrigin => _settings.Settings.ApiBase;
    /// <summary>
    /// Needs both a stored user and a non-empty Token; most other methods check LoginToken instead,
    /// which login fills with the same value.
    /// </summary>
    public bool IsLoggedIn => CurrentUser != null && !string.IsNullOrEmpty(Token);
    public event Action? SessionChanged;
    public event Action? UserDataUpdated;
    public string? LastSecurityAlertMessage
    {
        get => _lastSecurityAlertMessage;
        private set => _lastSecurityAlertMessage = value;
    }

    public AuthService(ApiService api, SettingsService settings)
    {
        _api = api;
        _settings = settings;
        // A session stored by an earlier run is cleared at startup when the user's name matches
        // the localized entry below or the Role is 0 to 2, the role range
        // IsLowPrivilegedPlatformUser also rejects; by operator precedence the two role
        // comparisons form one condition.
        var user = CurrentUser;
        if (user != null)
        {
            if (string.Equals(user.Username?.Trim(), L.T("AuthService.__T_95"), StringComparison.OrdinalIgnoreCase) ||
                user.Role >= 0 && user.Role <= 2)
            {
                _settings.ClearSession();
            }
        }
    }

    public void NotifyUserDataUpdated() => UserDataUpdated?.Invoke();

    /// <summary>
    /// Fetches a signed audio lease for the product and installs it in RecorderHolder, returning
    /// (true, "") on success or false with a message. The lease is refused when the call or its ok
    /// flag fails, payload or signature is blank, or it expires within 30 seconds: with now at
    /// 1000, ExpiresAt 1030 is refused and 1031 accepted. On refusal the held lease is cleared
    /// unless the caller asked to keep it and IsTransientAudioLeaseFailure judges the failure
    /// temporary.
    /// </summary>
    public async Task<(bool Success, string Message)> EnsureAudioLeaseAsync(
        string product,
        bool preserveCurrentOnTransientFailure = false)
    {
        // Captured before the await so the later comparison can tell whether the session changed
        // while the request was in flight.
        var sessionToken = LoginToken;
        if (CurrentUser == null || string.IsNullOrWhiteSpace(sessionToken))
        {
            // Without a signed-in user no lease may stay usable.
            RecorderHolder.ClearCurrent();
            return (false, L.T("AuthService.__T_1"));
        }

        var lease = await _api.GetAudioLeaseAsync(sessionToken, product);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!lease.Success || !lease.Ok ||
            string.IsNullOrWhiteSpace(lease.Payload) ||
            string.IsNullOrWhiteSpace(lease.Signature) ||
            lease.ExpiresAt <= now + 30)
        {
            var transientFailure = preserveCurrentOnTransientFailure &&
                                   IsTransientAudioLeaseFailure(product, lease);
            if (!transientFailure)
                RecorderHolder.ClearCurrent();
            return (false, lease.Error ?? L.T("AuthService.__T_2"));
        }

        // If logout or another login replaced the session during the request, the new lease
        // belongs to the old session and is dropped instead of installed.
        if (!string.Equals(LoginToken, sessionToken, StringComparison.Ordinal))
        {
            RecorderHolder.ClearCurrent();
            return (false, L.T("AuthService.__T_3"));
        }

        // The installed lease carries the client key id, this device's id, the running version and
        // the product.
        RecorderHolder.SetCurrent(new AudioLease(
            lease.Payload,
            lease.Signature,
            lease.ExpiresAt,
            _api.ClientKeyId,
            DeviceService.GetDeviceId(),
            UpdateService.CurrentVersion,
            product));
        AudioProcessor.RefreshIfValid();
        return (true, "");
    }

    /// <summary>
    /// Decides whether a failed lease request may leave the held lease in place. It returns false
    /// unless a lease for the same product, compared ignoring case, is held with more than 30
    /// seconds left, and false for codes meaning the server rejected credentials, demands an update
    /// or rejected the payload. A blank code, AUDIO_LEASE_FAILED or SERVER_BUSY counts as
    /// transient; any other code is transient only when the error text mentions a timeout or
    /// connection problem.
    /// </summary>
    private static bool IsTransientAudioLeaseFailure(string product, AudioLeaseResult lease)
    {
        var current = RecorderHolder.Current;
        if (current == null ||
            !string.Equals(current.Product, product, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (current.ExpiresAt <= now + 30)
            return false;

        // Codes are trimmed and upper-cased, so " server_busy " matches SERVER_BUSY.
        var code = lease.Code?.Trim().ToUpperInvariant() ?? "";
        var credentialRejected = code is "TOKEN_INVALID" or "SESSION_INVALID" or
                                 "LOGIN_TOKEN_INVALID" or "USER_MISMATCH" or
                                 "CLIENT_KEY_INVALID" or "CLIENT_KEY_INACTIVE" or "DEVICE_MISMATCH" or
                                 "UNSTABLE_USER_MISSING";
        if (credentialRejected)
            return false;

        // 这类码即使由 HTTP 5xx 或异常文本承载，也表示已经拿到服务端判决。
        if (string.Equals(code, "SERVER_UPDATE_REQUIRED", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(code, "CLIENT_UPDATE_REQUIRED", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(code, "PAYLOAD_INVALID", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(code) ||
            string.Equals(code, "AUDIO_LEASE_FAILED", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(code, "SERVER_BUSY", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Checked last, so a recognised code above always decides first; matching is by substring,
        // so an error text containing "disconnected" also matches "connect".
        var error = lease.Error ?? "";
        return error.Contains("超时", StringComparison.OrdinalIgnoreCase) ||
               error.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
               error.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
               error.Contains("connect", StringComparison.OrdinalIgnoreCase) ||
               error.Contains("RequestException", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Submits a video settlement for the signed-in user and copies the returned counters into the
    /// stored user. It throws when no user is signed in, the id differs from userId, the API
    /// returns null, the session changed during the call, or a successful result bills a different
    /// user id. A failed result is returned without touching the stored user.
    /// </summary>
    internal async Task<VideoSettlementResult> SettleVideoAsync(int userId, string settlementRef, string settlementKey)
    {
        var sessionToken = LoginToken;
        var user = CurrentUser;
        if (user == null || user.Id != userId || string.IsNullOrEmpty(sessionToken))
            throw new InvalidOperationException(L.T("AuthService.__T_140"));

        var result = await _api.SubmitVideoSettlement(userId, sessionToken, settlementRef, settlementKey)
                     ?? throw new InvalidOperationException(L.T("AuthService.__T_141"));
        // Re-read after the await: a logout or account switch during the request throws instead of
        // writing counters onto another session.
        var current = CurrentUser;
        if (current == null || current.Id != userId || LoginToken != sessionToken)
            throw new InvalidOperationException(L.T("AuthService.__T_142"));

        if (result.Success)
        {
            if (result.BillingUserId != userId)
                throw new InvalidOperationException(L.T("AuthService.__T_143"));

            current.VideoDayPassDownloadsRemaining = result.Remaining;
            current.VideoDayPassDownloadLimit = result.Limit;
            // The day pass counts as active only while downloads remain, so a Remaining of 0 marks
            // it inactive.
            current.VideoDayPassActive = result.Remaining > 0;
            current.VideoBalance = result.Balance;
            current.VideoTrialDownloadsRemaining = result.TrialRemaining;
            // Persists the mutated user through the current session before listeners are told the
            // data changed.
            _settings.SaveSession(_settings.CurrentSession);
            UserDataUpdated?.Invoke();
        }

        return result;
    }

    /// <summary>
    /// Logs in with username and password and returns success, a user-facing message and an audit
    /// code. A successful response without a user or token, a user failing the low-privilege check,
    /// or a user whose Status equals the localized marker below is rejected without saving
    /// anything; failed responses go through NormalizeLoginError.
    /// </summary>
    public async Task<(bool Success, string Message, string ErrorCode)> LoginAsync(string username, string password)
    {
        var result = await _api.LoginAsync(username, password);

        if (result.Success)
        {
            if (result.User == null || string.IsNullOrWhiteSpace(result.Token))
            {
                var missing = NormalizeLoginError(result.Error, result.Code, L.T("AuthService.__T_4"));
                return (false, missing.UserMessage, missing.AuditCode);
            }

            var user = result.User;
            if (IsLowPrivilegedPlatformUser(user, out var securityMessage))
            {
                LastSecurityAlertMessage = securityMessage;
                return (false, securityMessage, L.T("AuthService.__T_5"));
            }

            if (user.Status == L.T("AuthService.__T_6"))
                return (false, L.T("AuthService.__T_7"), L.T("AuthService.__T_8"));

            // Any lease from the previous session is dropped before the new session is saved, so
            // audio does not keep running on the previous account's lease.
            RecorderHolder.ClearCurrent();
            // The same server token fills both Token and LoginToken.
            _settings.SaveSession(new Session
            {
                Token = result.Token ?? string.Empty,
                LoginToken = result.Token ?? string.Empty,
                User = user
            });
            // Raised only after the session is saved, so handlers already see the new user.
            SessionChanged?.Invoke();
            return (true, string.Empty, string.Empty);
        }

        var failure = NormalizeLoginError(result.Error, result.Code, L.T("AuthService.__T_9"));
        return (false, failure.UserMessage, failure.AuditCode);
    }

    /// <summary>
    /// Phone-and-password login with a device id; acceptance checks, session saving and error
    /// normalization follow LoginAsync, and only the API call and fallback texts differ.
    /// </summary>
    public async Task<(bool Success, string Message, string ErrorCode)> LoginByPasswordAsync(string phone, string password, string deviceId)
    {
        var result = await _api.LoginByPasswordAsync(phone, password, deviceId);

        if (result.Success)
        {
            if (result.User == null || string.IsNullOrWhiteSpace(result.Token))
            {
                var missing = NormalizeLoginError(result.Error, result.Code, L.T("AuthService.__T_10"));
                return (false, missing.UserMessage, missing.AuditCode);
            }

            var user = result.User;
            if (IsLowPrivilegedPlatformUser(user, out var securityMessage))
            {
                LastSecurityAlertMessage = securityMessage;
                return (false, securityMessage, L.T("AuthService.__T_11"));
            }

            if (user.Status == L.T("AuthService.__T_12"))
                return (false, L.T("AuthService.__T_13"), L.T("AuthService.__T_14"));

            RecorderHolder.ClearCurrent();
            _settings.SaveSession(new Session
            {
                Token = result.Token ?? string.Empty,
                LoginToken = result.Token ?? string.Empty,
                User = user
            });
            SessionChanged?.Invoke();
            return (true, string.Empty, string.Empty);
        }

        var failure = NormalizeLoginError(result.Error, result.Code, L.T("AuthService.__T_15"));
        return (false, failure.UserMessage, failure.AuditCode);
    }

    /// <summary>
    /// SMS-code login with the same acceptance rules and session handling as LoginAsync.
    /// </summary>
    public async Task<(bool Success, string Message, string ErrorCode)> LoginBySmsAsync(string phone, string smsCode, string deviceId)
    {
        var result = await _api.LoginBySmsAsync(phone, smsCode, deviceId);

        if (result.Success)
        {
            if (result.User == null || string.IsNullOrWhiteSpace(result.Token))
            {
                var missing = NormalizeLoginError(result.Error, result.Code, L.T("AuthService.__T_16"));
                return (false, missing.UserMessage, missing.AuditCode);
            }

            var user = result.User;
            if (IsLowPrivilegedPlatformUser(user, out var securityMessage))
            {
                LastSecurityAlertMessage = securityMessage;
                return (false, securityMessage, L.T("AuthService.__T_17"));
            }

            if (user.Status == L.T("AuthService.__T_18"))
                return (false, L.T("AuthService.__T_19"), L.T("AuthService.__T_20"));

            RecorderHolder.ClearCurrent();
            _settings.SaveSession(new Session
            {
                Token = result.Token ?? string.Empty,
                LoginToken = result.Token ?? string.Empty,
                User = user
            });
            SessionChanged?.Invoke();
            return (true, string.Empty, string.Empty);
        }

        var failure = NormalizeLoginError(result.Error, result.Code, L.T("AuthService.__T_21"));
        return (false, failure.UserMessage, failure.AuditCode);
    }

    /// <summary>
    /// Registers by SMS and signs the new user in on success. Unlike the login methods it has no
    /// Status check, and a failed response passes the server's error and code through as they are,
    /// with an empty code when none came, instead of through NormalizeLoginError.
    /// </summary>
    public async Task<(bool Success, string Message, string ErrorCode)> RegisterBySmsAsync(string phone, string password, string confirmPassword, string deviceId, string smsCode)
    {
        var result = await _api.RegisterBySmsAsync(phone, password, confirmPassword, deviceId, smsCode);

        if (result.Success)
        {
            if (result.User == null || string.IsNullOrWhiteSpace(result.Token))
            {
                return (false, L.T("AuthService.__T_22"), "");
            }

            var user = result.User;
            if (IsLowPrivilegedPlatformUser(user, out var securityMessage))
            {
                LastSecurityAlertMessage = securityMessage;
                return (false, securityMessage, L.T("AuthService.__T_23"));
            }

            RecorderHolder.ClearCurrent();
            _settings.SaveSession(new Session
            {
                Token = result.Token ?? string.Empty,
                LoginToken = result.Token ?? string.Empty,
                User = user
            });
            SessionChanged?.Invoke();
            return (true, string.Empty, string.Empty);
        }

        return (false, result.Error ?? L.T("AuthService.__T_24"), result.Code ?? "");
    }

    /// <summary>
    /// Clears local state synchronously first: usage tracking stops, the departing user's admin id
    /// is kept in settings as LastAdminId, the session and audio lease are cleared and
    /// SessionChanged fires. The server calls run afterwards on a background task that Logout does
    /// not await.
    /// </summary>
    public void Logout()
    {
        // Token and active product are captured before clearing because the background task still
        // needs them once the session is gone.
        var token = LoginToken;
        var activeUsageProduct = _activeUsageProduct;
        _activeUsageProduct = null;
        _usageHeartbeatTimer?.Dispose();
        _usageHeartbeatTimer = null;
        var adminId = CurrentUser?.AdminId;
        if (adminId.HasValue)
        {
            _settings.Settings.LastAdminId = adminId;
            _settings.SaveSettings();
        }
        _settings.ClearSession();
        RecorderHolder.ClearCurrent();
        SessionChanged?.Invoke();
        if (!string.IsNullOrWhiteSpace(token))
        {
            _ = Task.Run(async () =>
            {
                // Waiting on the gate lets an in-flight heartbeat finish before the stop heartbeat
                // goes out; the gate is released before the logout request, so that request does
                // not hold it.
                await _usageHeartbeatGate.WaitAsync();
                try
                {
                    if (!string.IsNullOrWhiteSpace(activeUsageProduct))
                        await _api.SendUsageHeartbeatAsync(token, activeUsageProduct, false);
                }
                finally
                {
                    _usageHeartbeatGate.Release();
                }
                await _api.LogoutAsync(token);
            });
        }
    }

    /// <summary>
    /// Starts usage reporting for one of two accepted products; any other product, or a missing
    /// login token, returns without doing anything. It first renews the audio lease and throws with
    /// the lease message only when renewal failed and no held lease for this product has more than
    /// 30 seconds left, so a temporary outage with a still-valid lease does not block usage.
    /// </summary>
    public async Task StartUsageAsync(string product)
    {
        var token = LoginToken;
        if (string.IsNullOrWhiteSpace(token) ||
            product != L.T("AuthService.__T_92") &&
            product != L.T("AuthService.__T_91"))
        {
            return;
        }

        var lease = await EnsureAudioLeaseAsync(product, preserveCurrentOnTransientFailure: true);
        var currentLease = RecorderHolder.Current;
        var hasUsableLease = currentLease != null &&
                             string.Equals(currentLease.Product, product, StringComparison.OrdinalIgnoreCase) &&
                             currentLease.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30;
        if (!lease.Success && !hasUsableLease)
            throw new InvalidOperationException(lease.Message);
        // Under the gate, a different product that is already active gets a stop heartbeat first,
        // so switching products reports the old one as stopped.
        await _usageHeartbeatGate.WaitAsync();
        try
        {
            if (!string.IsNullOrWhiteSpace(_activeUsageProduct) &&
                _activeUsageProduct != product)
            {
                await _api.SendUsageHeartbeatAsync(token, _activeUsageProduct, false);
            }
            _activeUsageProduct = product;
            await _api.SendUsageHeartbeatAsync(token, product, true);
            _usageHeartbeatTimer?.Dispose();
            // Any earlier timer is disposed and replaced; the first tick comes two minutes after
            // start and then every two minutes, since the start heartbeat was just sent.
            _usageHeartbeatTimer = new Timer(UsageHeartbeatTimerCallback, null,
                TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));
        }
        finally
        {
            _usageHeartbeatGate.Release();
        }
    }

    /// <summary>
    /// Stops reporting only when the given product is the active one; a stale or repeated stop does
    /// nothing. The timer is disposed before the stop heartbeat, and no heartbeat is sent without a
    /// login token.
    /// </summary>
    public async Task StopUsageAsync(string product)
    {
        var token = LoginToken;
        await _usageHeartbeatGate.WaitAsync();
        try
        {
            if (_activeUsageProduct != product)
                return;
            _activeUsageProduct = null;
            _usageHeartbeatTimer?.Dispose();
            _usageHeartbeatTimer = null;
            if (!string.IsNullOrWhiteSpace(token))
                await _api.SendUsageHeartbeatAsync(token, product, false);
        }
        finally
        {
            _usageHeartbeatGate.Release();
        }
    }

    /// <summary>
    /// A timer callback cannot be awaited, so the async work is started and its task discarded;
    /// overlapping ticks still serialize their heartbeat sends on the gate.
    /// </summary>
    private void UsageHeartbeatTimerCallback(object? state) => _ = UsageHeartbeatCallbackAsync();

    /// <summary>
    /// Each tick renews the lease before sending the heartbeat. The lease call runs outside the
    /// gate, so the product is checked again under the gate: if StopUsageAsync or a product switch
    /// changed it meanwhile, the stale heartbeat is skipped.
    /// </summary>
    private async Task UsageHeartbeatCallbackAsync()
    {
        var token = LoginToken;
        var product = _activeUsageProduct;
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(product))
            return;

        await EnsureAudioLeaseAsync(product, preserveCurrentOnTransientFailure: true);
        await _usageHeartbeatGate.WaitAsync();
        try
        {
            if (_activeUsageProduct == product)
                await _api.SendUsageHeartbeatAsync(token, product, true);
        }
        finally
        {
            _usageHeartbeatGate.Release();
        }
    }

    /// <summary>
    /// 校验当前会话并返回状态码；会话有效时同步服务端下发的用户数据。
    /// </summary>
    public async Task<string?> VerifySessionCodeAsync(string product = "main_client")
    {
        // Without a stored user and login token no request is made.
        if (CurrentUser == null || string.IsNullOrWhiteSpace(LoginToken)) return L.T("AuthService.__T_25");

        var userId = CurrentUser.Id;
        var sessionToken = LoginToken;
        var result = await _api.VerifySessionAsync(userId, sessionToken, product);
        // User id and token were captured before the call; if LoginToken differs now, the result
        // belongs to an older session and is reported with its own code instead of being applied.
        if (!string.Equals(LoginToken, sessionToken, StringComparison.Ordinal))
            return L.T("AuthService.__T_26");
        // A null result gets a code of its own, separate from the invalid-session codes.
        if (result == null) return L.T("AuthService.__T_27");

        if (!result.Valid)
        {
            // These two codes are answered here with a dedicated result; without this branch the
            // mapping at the end would send them to the generic invalid result.
            if (string.Equals(result.Code, L.T("AuthService.__T_28"), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(result.Code, L.T("AuthService.__T_29"), StringComparison.OrdinalIgnoreCase))
            {
                return L.T("AuthService.__T_30");
            }
        }

        if (result.Valid && result.User != null)
        {
            // A valid session whose user now fails the low-privilege check is ended locally: the
            // alert message is kept, the session cleared and listeners notified.
            if (IsLowPrivilegedPlatformUser(result.User, out var securityMessage))
            {
                LastSecurityAlertMessage = securityMessage;
                _settings.ClearSession();
                SessionChanged?.Invoke();
                return L.T("AuthService.__T_31");
            }

            // 热路径心跳不携带完整头像 Data URI；用 Avatar == null 表示"未下发头像"，
            // 必须保留已登录时加载的头像，不能把它覆盖成 null。
            var current = CurrentUser;
            // The stored user may have changed between request and now; a different id is reported
            // instead of merging onto the wrong account.
            if (current == null || current.Id != userId)
                return L.T("AuthService.__T_32");

            // MergeUser keeps the stored avatar when the server sends null, which is what
            // preserves it here.
            var newUser = MergeUser(current, result.User);
            var session = _settings.CurrentSession;
            session.User = newUser;
            _settings.SaveSession(session);
            UserDataUpdated?.Invoke();
        }

        if (result.Valid)
        {
            return "OK";
        }

        // Remaining codes are trimmed and upper-cased, then several server codes collapse onto one
        // result each; when no code matches, the error text is searched ignoring case, and
        // anything still unmatched yields the generic invalid result.
        var code = (result.Code ?? "").Trim().ToUpperInvariant();
        if (code == L.T("AuthService.__T_106") || code == L.T("AuthService.__T_107"))
            return L.T("AuthService.__T_48");
        if (code == L.T("AuthService.__T_102"))
            return L.T("AuthService.__T_51");
        if (code == L.T("AuthService.__T_131") || code == L.T("AuthService.__T_132"))
            return L.T("AuthService.__T_54");
        if (code == L.T("AuthService.__T_133") || code == L.T("AuthService.__T_134") ||
            code == L.T("AuthService.__T_135"))
            return L.T("AuthService.__T_57");
        if (code == L.T("AuthService.__T_8") || code == L.T("AuthService.__T_105"))
            return L.T("AuthService.__T_6");
        if (code == L.T("AuthService.__T_28") || code == L.T("AuthService.__T_136") ||
            code == L.T("AuthService.__T_29") || code == L.T("AuthService.__T_137"))
            return L.T("AuthService.__T_46");

        var error = result.Error ?? "";
        if (error.Contains(L.T("AuthService.__T_41"), StringComparison.OrdinalIgnoreCase) ||
            error.Contains(L.T("AuthService.__T_138"), StringComparison.OrdinalIgnoreCase))
            return L.T("AuthService.__T_54");
        if (error.Contains(L.T("AuthService.__T_43"), StringComparison.OrdinalIgnoreCase) ||
            error.Contains(L.T("AuthService.__T_44"), StringComparison.OrdinalIgnoreCase) ||
            error.Contains(L.T("AuthService.__T_139"), StringComparison.OrdinalIgnoreCase))
            return L.T("AuthService.__T_57");
        return L.T("AuthService.__T_46");
    }

    /// <summary>
    /// VerifySessionCodeAsync 的布尔便捷封装，仅把「OK」识别为有效。
    /// </summary>
    public async Task<bool> VerifySessionAsync(string product = "main_client")
        => (await VerifySessionCodeAsync(product)) == "OK";

    /// <summary>
    /// Turns the verify result into success, message and error code for callers that show a
    /// message; each recognised result gets its own localized message and audit code, and an
    /// unrecognised one gets a generic message with the raw result as error code.
    /// </summary>
    public async Task<(bool Success, string Message, string ErrorCode)> RequireActiveSessionAsync(string product = "main_client")
    {
        var verify = await VerifySessionCodeAsync(product);
        if (verify == "OK")
            return (true, L.T("AuthService.__T_47"), "OK");

        if (verify == L.T("AuthService.__T_48"))
            return (false, L.T("AuthService.__T_49"), L.T("AuthService.__T_50"));
        if (verify == L.T("AuthService.__T_51"))
            return (false, L.T("AuthService.__T_52"), L.T("AuthService.__T_53"));
        if (verify == L.T("AuthService.__T_54"))
            return (false, L.T("AuthService.__T_55"), L.T("AuthService.__T_56"));
        if (verify == L.T("AuthService.__T_57"))
            return (false, L.T("AuthService.__T_58"), L.T("AuthService.__T_59"));
        if (verify == L.T("AuthService.__T_6"))
            return (false, L.T("AuthService.__T_7"), L.T("AuthService.__T_6"));
        // For a session ended by the low-privilege check, the stored alert message is shown.
        if (verify == L.T("AuthService.__T_31"))
            return (false, LastSecurityAlertMessage, L.T("AuthService.__T_62"));
        return (false, L.T("AuthService.__T_63"), verify);
    }

    /// <summary>距离 VIP 过期的剩余分钟数；未知时返回 null。</summary>
    public double? VipMinutesRemaining
    {
        get
        {
            // Returns null when the expiry is missing or cannot be parsed. A space between date
            // and time becomes 'T' before parsing, and the difference uses local time, so an
            // expiry 90 minutes ahead gives 90 and one already passed gives a negative number.
            if (CurrentUser == null) return null;
            if (string.IsNullOrEmpty(CurrentUser.VipExpireTime)) return null;
            if (!DateTime.TryParse(CurrentUser.VipExpireTime.Replace(' ', 'T'), out var exp)) return null;
            return (exp - DateTime.Now).TotalMinutes;
        }
    }

    /// <summary>
    /// Applies a user object received elsewhere: ignored when nobody is signed in, ends the session
    /// when the user fails the low-privilege check, and otherwise merges it over the stored user
    /// and saves.
    /// </summary>
    public void UpdateUser(User serverUser)
    {
        if (CurrentUser == null) return;

        if (HandleLowPrivilegedPlatformUser(serverUser))
            return;

        var newUser = MergeUser(CurrentUser, serverUser);
        var session = _settings.CurrentSession;
        session.User = newUser;
        _settings.SaveSession(session);
        UserDataUpdated?.Invoke();
    }

    /// <summary>
    /// Fetches the dashboard for the signed-in user and merges its user data as UpdateUser does. A
    /// response arriving after the login token changed is dropped, an unsuccessful response changes
    /// nothing, and any exception is swallowed, so callers see no failure.
    /// </summary>
    public async Task RefreshUserAsync()
    {
        if (CurrentUser == null) return;
        var token = LoginToken;
        try
        {
            var result = await _api.GetClientDashboardAsync(CurrentUser.Id, token);
            if (!string.Equals(LoginToken, token, StringComparison.Ordinal))
                return;
            if (result?.Success == true && result.User != null)
            {
                if (HandleLowPrivilegedPlatformUser(result.User))
                    return;
                // CurrentUser is read again after the token check, so the merge starts from the
                // latest stored user.
                var newUser = MergeUser(CurrentUser, result.User);
                var session = _settings.CurrentSession;
                session.User = newUser;
                _settings.SaveSession(session);
                UserDataUpdated?.Invoke();
            }
        }
        catch { }
    }

    /// <summary>
    /// 合并用户数据：后端返回的字段优先，后端未返回的字段保留本地值。
    /// </summary>
    private static User MergeUser(User local, User server)
    {
        // Server values win when present: null server fields keep the local value, Id and
        // ExportLaunchLimit keep it unless the server sends a positive number, and Username unless
        // the server's is non-blank, so a server Id of 0 with local Id 42 keeps 42. HasExportPass,
        // ExportLaunchUsed, ExportLaunchRemaining, VideoDayPassActive and IsTrial always take the
        // server value. Role is always -1, the only role IsLowPrivilegedPlatformUser lets through,
        // so a merged user never fails the role part of that check.
        var merged = new User
        {
            Id = server.Id > 0 ? server.Id : local.Id,
            Username = string.IsNullOrWhiteSpace(server.Username) ? local.Username : server.Username,
            Phone = server.Phone ?? local.Phone,
            Type = server.Type ?? local.Type,
            Avatar = server.Avatar ?? local.Avatar,
            Role = -1,
            VipExpireTime = server.VipExpireTime ?? local.VipExpireTime,
            SvipExpireTime = server.SvipExpireTime ?? local.SvipExpireTime,
            ServerSvipActive = server.ServerSvipActive ?? local.ServerSvipActive,
            ExportPassExpire = server.ExportPassExpire ?? local.ExportPassExpire,
            HasExportPass = server.HasExportPass,
            CanExport = server.CanExport ?? local.CanExport,
            ExportLaunchLimit = server.ExportLaunchLimit > 0 ? server.ExportLaunchLimit : local.ExportLaunchLimit,
            ExportLaunchUsed = server.ExportLaunchUsed,
            ExportLaunchRemaining = server.ExportLaunchRemaining,
            VideoDayPassActive = server.VideoDayPassActive,
            VideoDayPassExpireAt = server.VideoDayPassExpireAt ?? local.VideoDayPassExpireAt,
            VideoDayPassDownloadsRemaining = server.VideoDayPassDownloadsRemaining ?? local.VideoDayPassDownloadsRemaining,
            VideoDayPassDownloadLimit = server.VideoDayPassDownloadLimit ?? local.VideoDayPassDownloadLimit,
            VideoBalance = server.VideoBalance ?? local.VideoBalance,
            VideoTrialDownloadsRemaining = server.VideoTrialDownloadsRemaining ?? local.VideoTrialDownloadsRemaining,
            Status = server.Status ?? local.Status,
            AdminId = server.AdminId ?? local.AdminId,
            ReferrerId = server.ReferrerId ?? local.ReferrerId,
            IsTrial = server.IsTrial,
            TrialExpireTime = server.TrialExpireTime ?? local.TrialExpireTime,
            NoTrialReason = server.NoTrialReason ?? local.NoTrialReason,
            MembershipPauses = server.MembershipPauses ?? local.MembershipPauses
        };

        return merged;
    }

    /// <summary>
    /// Access holds while any one of trial, VIP, SVIP or export pass is active.
    /// </summary>
    public static bool HasActiveMainClientAccess(User user) =>
        user.IsTrialActive || user.IsVipActive || user.IsSvipActive || user.IsExportPassActive;

    /// <summary>
    /// True when the user ever had a trial or membership: the trial flag, any non-blank expiry
    /// string, or the export pass flag.
    /// </summary>
    public static bool HasMembershipHistory(User user) =>
        user.IsTrial || !string.IsNullOrWhiteSpace(user.VipExpireTime) ||
        !string.IsNullOrWhiteSpace(user.SvipExpireTime) || !string.IsNullOrWhiteSpace(user.ExportPassExpire) ||
        user.HasExportPass;

    public bool CurrentUserHasActiveMainClientAccess
    {
        get
        {
            var user = CurrentUser;
            return user != null && HasActiveMainClientAccess(user);
        }
    }

    /// <summary>
    /// Shared by UpdateUser and RefreshUserAsync: returns true after ending the session locally, so
    /// the caller must stop and not merge that user.
    /// </summary>
    private bool HandleLowPrivilegedPlatformUser(User user)
    {
        if (!IsLowPrivilegedPlatformUser(user, out var message)) return false;
        LastSecurityAlertMessage = message;
        _settings.ClearSession();
        SessionChanged?.Invoke();
        return true;
    }

    private static bool IsExpiredLocalUser(User user)
    {
        if (string.IsNullOrWhiteSpace(user.VipExpireTime)) return false;
        return DateTime.TryParse(user.VipExpireTime.Replace(' ', 'T'), out var expireAt) &&
               expireAt <= DateTime.Now;
    }

    /// <summary>
    /// Maps a server login error to a user message and an audit code. The code is trimmed and
    /// upper-cased; each recognised code yields a fixed localized message, and any other keeps the
    /// server's error text, or the caller's fallback when that text is blank. The audit code is
    /// always the normalized code, empty when the server sent none.
    /// </summary>
    private static (string UserMessage, string AuditCode) NormalizeLoginError(string? error, string? code, string fallback)
    {
        var normalizedCode = (code ?? string.Empty).Trim().ToUpperInvariant();
        if (normalizedCode == L.T("AuthService.__T_96") ||
            normalizedCode == L.T("AuthService.__T_97") ||
            normalizedCode == L.T("AuthService.__T_98"))
            return (L.T("AuthService.__T_114"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_99"))
            return (L.T("AuthService.__T_115"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_100"))
            return (L.T("AuthService.__T_116"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_101"))
            return (L.T("AuthService.__T_117"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_102"))
            return (L.T("AuthService.__T_52"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_103"))
            return (L.T("AuthService.__T_119"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_104"))
            return (L.T("AuthService.__T_120"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_8"))
            return (L.T("AuthService.__T_121"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_105"))
            return (L.T("AuthService.__T_122"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_106"))
            return (L.T("AuthService.__T_49"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_107"))
            return (L.T("AuthService.__T_124"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_108"))
            return (L.T("AuthService.__T_125"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_109"))
            return (L.T("AuthService.__T_126"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_110"))
            return (L.T("AuthService.__T_127"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_111"))
            return (L.T("AuthService.__T_128"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_112"))
            return (L.T("AuthService.__T_129"), normalizedCode);
        if (normalizedCode == L.T("AuthService.__T_113"))
            return (L.T("AuthService.__T_130"), normalizedCode);
        return (string.IsNullOrWhiteSpace(error) ? fallback : error, normalizedCode);
    }

    /// <summary>
    /// Role must be exactly -1: 0 to 2 is rejected with one message, above 2 or below -1 with
    /// another, so Role 3 or -5 is rejected. With Role -1 a blank Type passes, and a non-blank Type
    /// passes only when it is in AllowedMainClientUserTypes ignoring case. The out message is set
    /// even when the user passes.
    /// </summary>
    private static bool IsLowPrivilegedPlatformUser(User user, out string message)
    {
        message = L.T("AuthService.__T_75");
        if (user.Role >= 0 && user.Role <= 2)
        {
            message = L.T("AuthService.__T_76") + user.Role + L.T("AuthService.__T_77");
            return true;
        }

        if (user.Role > 2 || user.Role < -1)
        {
            message = L.T("AuthService.__T_78") + user.Role + L.T("AuthService.__T_79");
            return true;
        }
        var userType = user.Type?.Trim();
        if (!string.IsNullOrWhiteSpace(userType) && !AllowedMainClientUserTypes.Contains(userType))
        {
            message = L.T("AuthService.__T_80") + userType + L.T("AuthService.__T_81");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive set of accepted user types; the type is trimmed before lookup, so
    /// surrounding spaces do not matter.
    /// </summary>
    private static readonly HashSet<string> AllowedMainClientUserTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        L.T("AuthService.__T_82"),
        L.T("AuthService.__T_83"),
        L.T("AuthService.__T_84"),
        L.T("AuthService.__T_85"),
        L.T("AuthService.__T_86"),
        L.T("AuthService.__T_87"),
        L.T("AuthService.__T_88"),
        L.T("AuthService.__T_89"),
        L.T("AuthService.__T_90"),
        L.T("AuthService.__T_91"),
        L.T("AuthService.__T_92"),
        L.T("AuthService.__T_93"),
        L.T("AuthService.__T_94")
    };
}
