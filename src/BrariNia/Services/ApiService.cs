/*
 * Wraps the desktop client's calls to a backend API for login, SMS codes, sessions, profile,
 * payments, heartbeats and media downloads. Each request is signed by ApplyClientAuthHeaders,
 * which uses the per-install client identity and a SHA-256 hash of the exact body bytes sent. Most
 * JSON endpoints go through PostAsync or GetAsync and then Deserialize, which turns empty, HTML or
 * malformed replies into errors or a failed result built by reflection. Public methods mostly
 * catch exceptions and return a result with Success or Valid false and a message, but
 * ResolveDouyinVideoAsync, SubmitVideoSettlement and both download methods let failures reach the
 * caller. Short calls share a 10-second HttpClient, and large downloads and video resolution use a
 * separate 30-minute one.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net;
using BrariNia.Models;

namespace BrariNia.Services;

public partial class ApiService
{
    /// <summary>
    /// Short-timeout client used by PostAsync, GetAsync and the direct JSON calls; a request that
    /// gets no reply within 10 seconds fails with TaskCanceledException.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Long-timeout client for streamed downloads and the slow video-resolve call, where 10 seconds
    /// would cut off large transfers.
    /// </summary>
    private readonly HttpClient _longHttp;
    private readonly SettingsService _settings;
    /// <summary>
    /// Loaded once in the constructor and reused for every signature, so all requests from this
    /// instance carry the same key id.
    /// </summary>
    private readonly ClientIdentity _clientIdentity;
    internal HttpClient Http => _http;
    /// <summary>
    /// Shared options for every Deserialize call: property names match case-insensitively, numbers
    /// may arrive as JSON strings, and the Flexible* converters are registered for string, int,
    /// int?, long and bool members.
    /// </summary>
    static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new FlexibleStringConverter(), new FlexibleIntConverter(), new FlexibleNullableIntConverter(), new FlexibleLongConverter(), new FlexibleBoolConverter() }
    };

    public ApiService(SettingsService settings)
    {
        _settings = settings;
        // The identity is fetched (or created) before any request can be built, because
        // ApplyClientAuthHeaders and EnsureClientCertificatePayload read it without null checks.
        _clientIdentity = settings.GetOrCreateClientIdentity();
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _longHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>
    /// Read from settings on every use, so a changed ApiBase takes effect on the next call without
    /// recreating the service.
    /// </summary>
    private string ApiBase => _settings.Settings.ApiBase;
    internal string ClientKeyId => _clientIdentity.KeyId;
    /// <summary>
    /// Not cached: each read calls DeviceService.GetDeviceId again.
    /// </summary>
    internal string ClientDeviceId => DeviceService.GetDeviceId();

    public async Task<LoginResult> LoginAsync(string username, string password)
    {
        // Account login by username or phone; the device id comes from DeviceService rather than
        // from the caller, unlike LoginByPasswordAsync.
        var payload = new Dictionary<string, object?> { ["account"] = username, ["password"] = password, ["deviceId"] = DeviceService.GetDeviceId(), ["appType"] = "desktop", ["appVersion"] = UpdateService.CurrentVersion };
        // Adds clientKeyId and clientPublicKey to the body, so the server receives the public key
        // that later request signatures can be checked against.
        EnsureClientCertificatePayload(payload);
        try
        {
            // A null result from PostAsync becomes a generic failure, and any exception, including
            // Deserialize's errors for empty or HTML replies, becomes a "connection failed" result
            // carrying the exception message.
            return await PostAsync<LoginResult>($"{ApiBase}/api/auth/login", payload) ?? new LoginResult { Success = false, Error = "登录失败" };
        }
        catch (Exception ex) { return new LoginResult { Success = false, Error = "连接失败: " + ex.Message }; }
    }

    /// <summary>
    /// The three SMS senders post to the same endpoint and differ only in the type field: "login",
    /// "register" or "reset_password".
    /// </summary>
    public async Task<SmsResult> SendSmsCodeAsync(string phone)
    {
        try { return await PostAsync<SmsResult>($"{ApiBase}/api/auth/sms/send", new { phone, type = "login", appType = "desktop", product = "desktop" }) ?? new SmsResult { Success = false, Error = "连接失败" }; }
        catch (Exception ex) { return new SmsResult { Success = false, Error = "连接失败: " + ex.Message }; }
    }

    public async Task<SmsResult> SendRegistrationSmsCodeAsync(string phone)
    {
        try { return await PostAsync<SmsResult>($"{ApiBase}/api/auth/sms/send", new { phone, type = "register", appType = "desktop", product = "desktop" }) ?? new SmsResult { Success = false, Error = "连接失败" }; }
        catch (Exception ex) { return new SmsResult { Success = false, Error = "连接失败: " + ex.Message }; }
    }

    public async Task<SmsResult> SendPasswordResetSmsCodeAsync(string phone)
    {
        try { return await PostAsync<SmsResult>($"{ApiBase}/api/auth/sms/send", new { phone, type = "reset_password", appType = "desktop", product = "desktop" }) ?? new SmsResult { Success = false, Error = "连接失败" }; }
        catch (Exception ex) { return new SmsResult { Success = false, Error = "连接失败: " + ex.Message }; }
    }

    /// <summary>
    /// Sends both password fields unchanged; any comparison of newPassword and confirmPassword is
    /// left to the server.
    /// </summary>
    public async Task<PasswordResetResult> ResetPasswordAsync(string phone, string code, string newPassword, string confirmPassword)
    {
        try { return await PostAsync<PasswordResetResult>($"{ApiBase}/api/auth/password/reset", new { phone, code, newPassword, confirmPassword, appType = "desktop", product = "desktop" }) ?? new PasswordResetResult { Success = false, Error = "连接失败" }; }
        catch (Exception ex) { return new PasswordResetResult { Success = false, Error = "连接失败: " + ex.Message }; }
    }

    /// <summary>
    /// Same login endpoint and payload shape as LoginAsync, but takes the device id from the caller
    /// and deserializes into SmsLoginResult.
    /// </summary>
    public async Task<SmsLoginResult> LoginByPasswordAsync(string phone, string password, string deviceId)
    {
        try
        {
            var payload = new Dictionary<string, object?> { ["account"] = phone, ["password"] = password, ["deviceId"] = deviceId, ["appType"] = "desktop", ["appVersion"] = UpdateService.CurrentVersion };
            EnsureClientCertificatePayload(payload);
            return await PostAsync<SmsLoginResult>($"{ApiBase}/api/auth/login", payload) ?? new SmsLoginResult { Success = false, Error = "连接失败" };
        }
        catch (Exception ex) { return new SmsLoginResult { Success = false, Error = "连接失败: " + ex.Message }; }
    }

    /// <summary>
    /// Code-based login; the payload carries product and clientProduct alongside appType, and the
    /// client key fields are appended before posting.
    /// </summary>
    public async Task<SmsLoginResult> LoginBySmsAsync(string phone, string code, string deviceId)
    {
        try
        {
            var payload = new Dictionary<string, object?> { ["phone"] = phone, ["code"] = code, ["deviceId"] = deviceId, ["appType"] = "desktop", ["product"] = "desktop", ["clientProduct"] = "desktop", ["appVersion"] = UpdateService.CurrentVersion };
            EnsureClientCertificatePayload(payload);
            return await PostAsync<SmsLoginResult>($"{ApiBase}/api/auth/sms/login", payload) ?? new SmsLoginResult { Success = false, Error = "连接失败" };
        }
        catch (Exception ex) { return new SmsLoginResult { Success = false, Error = "连接失败: " + ex.Message }; }
    }

    /// <summary>
    /// Registration also attaches the client key fields, so a newly registered device is known to
    /// the server from its first session.
    /// </summary>
    public async Task<SmsLoginResult> RegisterBySmsAsync(string phone, string password, string confirmPassword, string deviceId, string smsCode)
    {
        try
        {
            var payload = new Dictionary<string, object?> { ["phone"] = phone, ["password"] = password, ["confirmPassword"] = confirmPassword, ["deviceId"] = deviceId, ["smsCode"] = smsCode, ["appType"] = "desktop", ["product"] = "desktop", ["clientProduct"] = "desktop", ["appVersion"] = UpdateService.CurrentVersion };
            EnsureClientCertificatePayload(payload);
            return await PostAsync<SmsLoginResult>($"{ApiBase}/api/auth/register", payload) ?? new SmsLoginResult { Success = false, Error = "注册失败" };
        }
        catch (Exception ex) { return new SmsLoginResult { Success = false, Error = "连接失败: " + ex.Message }; }
    }

    /// <summary>
    /// Polls whether a registration tied to regCode has been paid; any failure reports Paid false
    /// so a polling loop keeps waiting instead of treating an error as paid.
    /// </summary>
    public async Task<RegisterPaymentStatusResult> CheckRegisterPaymentStatusAsync(string regCode)
    {
        try
        {
            var payload = new Dictionary<string, object?> { ["regCode"] = regCode };
            return await PostAsync<RegisterPaymentStatusResult>($"{ApiBase}/api/auth/register-check", payload) ?? new RegisterPaymentStatusResult { Success = false, Paid = false, Error = "连接失败" };
        }
        catch (Exception ex) { return new RegisterPaymentStatusResult { Success = false, Paid = false, Error = "连接失败: " + ex.Message }; }
    }

    /// <summary>
    /// Checks that a stored login token is still valid; product defaults to "main_client" and is
    /// sent as given.
    /// </summary>
    public async Task<SessionVerifyResult> VerifySessionAsync(int userId, string loginToken, string product = "main_client")
    {
        try
        {
            return await PostAsync<SessionVerifyResult>(
                $"{ApiBase}/api/auth/verify",
                new Dictionary<string, object?> { ["userId"] = userId, ["token"] = loginToken, ["appType"] = "desktop", ["product"] = product, ["appVersion"] = UpdateService.CurrentVersion },
                2,
                string.Equals(product, "client", StringComparison.OrdinalIgnoreCase) ? "client" : null
            );
        }
        catch (Exception ex)
        {
            // The fixed code VERIFY_EXCEPTION lets callers tell a local exception apart from a
            // server rejection and from the BAD_RESPONSE fallback.
            return new SessionVerifyResult { Valid = false, Error = "会话校验失败: " + ex.Message, Code = "VERIFY_EXCEPTION" };
        }
    }

    /// <summary>
    /// Requests an audio lease for the given product; the body carries device id, key id and
    /// version so the server can tie the lease to this install.
    /// </summary>
    public async Task<AudioLeaseResult> GetAudioLeaseAsync(string token, string product)
    {
        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["token"] = token,
                ["product"] = product,
                ["clientProduct"] = "client",
                ["deviceId"] = ClientDeviceId,
                ["clientKeyId"] = ClientKeyId,
                ["clientVersion"] = UpdateService.CurrentVersion,
                ["appVersion"] = UpdateService.CurrentVersion
            };
            // Posted with two attempts and the "client" product header; a null result becomes an
            // explicit empty-response failure.
            return await PostAsync<AudioLeaseResult>($"{ApiBase}/api/client/audio/lease", payload, 2, "client") ?? new AudioLeaseResult { Success = false, Error = "音频授权响应为空" };
        }
        catch (Exception ex)
        {
            return new AudioLeaseResult { Success = false, Error = "音频授权获取失败: " + ex.Message };
        }
    }

    /// <summary>
    /// Partial profile update: only arguments that are non-empty are sent, so a null or "" argument
    /// leaves that field unchanged on the server.
    /// </summary>
    public async Task<UpdateResult> UpdateProfileAsync(int userId, string token, string? oldPassword = null, string? password = null, string? username = null, string? smsCode = null)
    {
        try
        {
            var payload = new Dictionary<string, object?> { ["userId"] = userId, ["token"] = token };
            // The argument names and JSON keys differ: password goes out as newPassword, smsCode
            // as code and username as name.
            if (!string.IsNullOrEmpty(oldPassword)) payload["oldPassword"] = oldPassword;
            if (!string.IsNullOrEmpty(password)) payload["newPassword"] = password;
            if (!string.IsNullOrEmpty(smsCode)) payload["code"] = smsCode;
            if (!string.IsNullOrEmpty(username)) payload["name"] = username;
            return await PostAsync<UpdateResult>($"{ApiBase}/api/auth/update", payload) ?? new UpdateResult { Success = false, Error = "更新失败" };
        }
        catch (Exception ex) { return new UpdateResult { Success = false, Error = "连接失败: " + ex.Message }; }
    }

    /// <summary>
    /// Uploads an avatar image as multipart form data signed over its serialized bytes, using the
    /// short 10-second client.
    /// </summary>
    public async Task<UpdateResult> UploadAvatarAsync(int userId, string token, string filePath)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(userId.ToString()), "userId");
            form.Add(new StringContent(token), "token");
            // The whole file is read into memory; a missing or unreadable file throws here and is
            // reported as an upload failure.
            var bytes = await File.ReadAllBytesAsync(filePath);
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            // The MIME type is chosen by extension only: .png, .gif and .webp map to their types,
            // and anything else, including .jpg or no extension, is sent as image/jpeg.
            string mime = ext switch { ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/jpeg" };
            var fileContent = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);
            form.Add(fileContent, "avatar", Path.GetFileName(filePath));

            // The form is serialized to bytes first so the signature hash covers the same
            // multipart body, boundary included, that is then sent.
            var formBytes = await form.ReadAsByteArrayAsync();

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/api/auth/avatar")
            {
                Content = form
            };

            // The default "desktop" product header is used here.
            ApplyClientAuthHeaders(req, formBytes);
            var resp = await _http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            // Parsed with fresh case-insensitive options rather than the shared ones and without
            // Deserialize, so an empty or HTML reply surfaces as a JsonException caught below.
            return JsonSerializer.Deserialize<UpdateResult>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new UpdateResult { Success = false, Error = "更新失败" };
        }
	        catch (Exception ex) { return new UpdateResult { Success = false, Error = "上传失败: " + ex.Message }; }
	    }

    /// <summary>
    /// Despite the variable name, userId and token travel in the POST body; either is left out when
    /// null or blank.
    /// </summary>
    public async Task<ClientDashboardResult> GetClientDashboardAsync(int? userId = null, string? token = null)
    {
        try
        {
            var endpoint = $"{ApiBase}/api/client/dashboard";
            var query = new Dictionary<string, object?>();
            if (userId.HasValue)
                query["userId"] = userId.Value;
            if (!string.IsNullOrWhiteSpace(token))
                query["token"] = token;

            // Any failure, including a null result, yields a default dashboard object with no
            // error text, so callers cannot tell an outage from empty data.
            return await PostAsync<ClientDashboardResult>(endpoint, query) ?? new ClientDashboardResult();
        }
        catch
        {
            return new ClientDashboardResult();
        }
    }

	    /// <summary>
	    /// Public payment info fetched over a signed GET; every failure returns a default
	    /// PaymentInfo.
	    /// </summary>
	    public async Task<PaymentInfo> GetPaymentInfoAsync()
	    {
	        try { return await GetAsync<PaymentInfo>($"{ApiBase}/api/payment/info") ?? new PaymentInfo(); }
	        catch { return new PaymentInfo(); }
	    }

	    /// <summary>
	    /// Creates a membership payment order; payMode and payChannel default to "page" and
	    /// "alipay".
	    /// </summary>
	    public async Task<MembershipPaymentResult> CreateMembershipPaymentAsync(int userId, string token, string planType,
	        string payMode = "page", string payChannel = "alipay")
	    {
	        try
	        {
	            var payload = new Dictionary<string, object?>
	            {
	                ["userId"] = userId,
	                ["token"] = token,
	                ["planType"] = planType,
	                ["payMode"] = payMode,
	                ["payChannel"] = payChannel,
	                ["appType"] = "desktop"
	            };
	            // Only the monthly and quarterly plans are tagged product auto_renew; any other
	            // planType string is sent without a product field.
	            if (planType == "monthly" ||
	                planType == "quarterly")
	            {
	                payload["product"] = "auto_renew";
	            }
	            return await PostAsync<MembershipPaymentResult>($"{ApiBase}/api/membership/create-payment", payload)
	                ?? new MembershipPaymentResult { Success = false, Error = "服务器响应为空" };
	        }
	        catch (Exception ex)
	        {
	            return new MembershipPaymentResult { Success = false, Error = "创建支付失败: " + ex.Message };
	        }
	    }

            /// <summary>
            /// Fetches the cloud audio catalog using bearer auth plus client signature headers.
            /// </summary>
            public async Task<VideohaoAudioCatalogResult> GetVideohaoAudioCatalogAsync(
                string token,
                CancellationToken cancellationToken = default)
            {
                // Returns early without a network call when no token is present, telling the user
                // to log in again.
                if (string.IsNullOrWhiteSpace(token))
                    return new VideohaoAudioCatalogResult
                    {
                        Success = false,
                        Error = "登录已失效，请重新登录"
                    };

                try
                {
                    using var request = new HttpRequestMessage(
                        HttpMethod.Get,
                        $"{ApiBase}/api/client/assets/videohao-audio");
                    // Bearer token and signature headers are both set; the GET signature uses the
                    // hash of an empty body.
                    request.Headers.Authorization = new("Bearer", token);
                    // The client product header is set to "client" for this endpoint.
                    ApplyClientAuthHeaders(request, Array.Empty<byte>(), "client");

                    using var response = await _http.SendAsync(request, cancellationToken);
                    var body = await response.Content.ReadAsStringAsync(cancellationToken);
                    // A 404 is read as "feature not enabled on the server" and gets its own
                    // message pointing to manual import, instead of going through Deserialize.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return new VideohaoAudioCatalogResult
                        {
                            Success = false,
                            Error = "服务器尚未启用云端音效库，请使用下方手动批量入库功能"
                        };

                    // Other statuses, error codes included, are parsed as JSON so the server's own
                    // error fields reach the caller.
                    return Deserialize<VideohaoAudioCatalogResult>(response, body) ?? new VideohaoAudioCatalogResult
                    {
                        Success = false,
                        Error = "服务器响应为空"
                    };
                }
                catch (Exception ex)
                {
                    return new VideohaoAudioCatalogResult
                    {
                        Success = false,
                        Error = "读取正版音效库失败: " + ex.Message
                    };
                }
            }

            /// <summary>
            /// Streams one audio file to destinationPath, writing directly to the target; errors
            /// and cancellation propagate to the caller.
            /// </summary>
            public async Task DownloadVideohaoAudioAsync(
                string downloadUrl,
                string token,
                string destinationPath,
                IProgress<double>? progress = null,
                CancellationToken cancellationToken = default)
            {
                var uri = Uri.TryCreate(downloadUrl, UriKind.Absolute, out var absolute)
                    ? absolute
                    : new Uri(new Uri($"{_settings.Settings.BackendBase.TrimEnd('/')}/"), downloadUrl);
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // Token and signature headers go only to the backend's own host, so a URL pointing
                // elsewhere receives no credentials.
                if (uri.Host.Equals(new Uri(_settings.Settings.BackendBase).Host, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(token))
                        request.Headers.Authorization = new("Bearer", token);
                    ApplyClientAuthHeaders(request, Array.Empty<byte>(), "client");
                }

                // ResponseHeadersRead returns once headers arrive, letting the body stream instead
                // of being buffered whole in memory.
                using var response = await _longHttp.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                // On failure the body's "error" string is used if it parses as JSON; otherwise the
                // message falls back to the HTTP status number.
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
                    string? error = null;
                    try
                    {
                        using var document = JsonDocument.Parse(errorBody);
                        if (document.RootElement.TryGetProperty("error", out var errorElement))
                            error = errorElement.GetString();
                    }
                    catch (JsonException)
                    {
                    }
                    throw new InvalidOperationException(
                        error ?? $"下载失败：HTTP {(int)response.StatusCode}");
                }

                // ContentLength may be null when the server sends none, in which case only the
                // final 100 is reported.
                var totalBytes = response.Content.Headers.ContentLength;
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // FileMode.Create truncates an existing file; FileShare.None blocks other writers
                // while the copy runs.
                await using var output = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    1024 * 1024,
                    true);
                var buffer = new byte[1024 * 1024];
                long copiedBytes = 0;
                int readBytes;
                while ((readBytes = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, readBytes), cancellationToken);
                    copiedBytes += readBytes;
                    // Progress is a percentage: 3 MiB copied of 12 MiB gives 25.0, clamped to
                    // 0–100 in case more bytes arrive than announced.
                    if (totalBytes is > 0)
                        progress?.Report(Math.Clamp(copiedBytes * 100.0 / totalBytes.Value, 0.0, 100.0));
                }
                await output.FlushAsync(cancellationToken);
                // Always reports 100 at the end, covering downloads without a known length.
                progress?.Report(100);
            }

            /// <summary>
            /// Looks up admin contact details, optionally for one admin, with an unauthenticated
            /// signed GET.
            /// </summary>
            public async Task<AdminContactInfo> GetAdminContactAsync(int? adminId = null)
            {
                try
                {
                    var url = $"{ApiBase}/api/admin/contact";
                    // adminId is an int, so appending it to the query string needs no escaping.
                    if (adminId.HasValue)
                        url += $"?adminId={adminId.Value}";

                    var result = await GetAsync<AdminContactWrapper>(url);
                    // The reply is a wrapper; only its Data is returned, and a missing Data or any
                    // failure gives an empty AdminContactInfo.
                    return result?.Data ?? new AdminContactInfo();
                }
                catch { return new AdminContactInfo(); }
            }

		    /// <summary>
		    /// Polls the status of a membership order using bearer auth.
		    /// </summary>
		    public async Task<PaymentStatusResult> GetMembershipPaymentStatusAsync(string orderNo, string token)
		    {
		        // Both order number and token are checked up front so a polling loop with missing
		        // state never hits the network.
		        if (string.IsNullOrWhiteSpace(orderNo) || string.IsNullOrWhiteSpace(token))
		            return new PaymentStatusResult { Success = false, Error = "订单号或登录状态缺失" };

		        try
		        {
		            // The order number is escaped because it is placed in the query string, which
		            // is part of the signed path.
		            var url = $"{ApiBase}/api/membership/payment-status?orderNo={Uri.EscapeDataString(orderNo)}";
		            using var request = new HttpRequestMessage(HttpMethod.Get, url);
		            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
		            // The "desktop" default product header is used, unlike the other bearer calls
		            // that send "client".
		            ApplyClientAuthHeaders(request, Array.Empty<byte>());
		            using var response = await _http.SendAsync(request);
		            var body = await response.Content.ReadAsStringAsync();
		            return Deserialize<PaymentStatusResult>(response, body) ?? new PaymentStatusResult
		            {
		                Success = false,
		                Error = "服务器响应为空"
		            };
		        }
		        catch (Exception ex)
		        {
		            return new PaymentStatusResult { Success = false, Error = "查询支付状态失败: " + ex.Message };
		        }
		    }

	        /// <summary>
	        /// Reports usage for a product; returns false for no token, any non-2xx status or any
	        /// exception, so callers only learn whether it was accepted.
	        /// </summary>
	        public async Task<bool> SendUsageHeartbeatAsync(string token, string product, bool active = true)
	        {
	            if (string.IsNullOrWhiteSpace(token)) return false;
	            try
	            {
	                // Serialized to a string once so the same bytes are both sent and hashed for
	                // the signature.
	                var json = JsonSerializer.Serialize(new Dictionary<string, object?>
	                {
	                    ["product"] = product,
	                    ["clientProduct"] = "client",
	                    ["appVersion"] = UpdateService.CurrentVersion,
	                    ["deviceId"] = DeviceService.GetDeviceId(),
	                    ["active"] = active
	                });
	                using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/api/client/heartbeat")
	                {
	                    Content = new StringContent(json, Encoding.UTF8, "application/json")
	                };
	                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
		                // Encoding.UTF8.GetBytes on the JSON gives the same bytes that
		                // StringContent with UTF-8 sends, so the body hash matches the wire body.
		                var bytes = Encoding.UTF8.GetBytes(json);
		                ApplyClientAuthHeaders(request, bytes, "client");
	                using var response = await _http.SendAsync(request);
	                // The response body is ignored; only the status code matters.
	                return response.IsSuccessStatusCode;
	            }
	            catch
	            {
	                return false;
	            }
	        }

            /// <summary>
            /// Best-effort logout: a blank token skips the call, and every error, as well as the
            /// response, is ignored.
            /// </summary>
            public async Task LogoutAsync(string token)
            {
                if (string.IsNullOrWhiteSpace(token)) return;
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/api/auth/logout");
                    // A literal "{}" body is sent and the identical bytes are hashed below.
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    ApplyClientAuthHeaders(request, Encoding.UTF8.GetBytes("{}"));
                    // ApplyClientAuthHeaders has already added "desktop"; TryAddWithoutValidation
                    // would append a second value instead of replacing it, so the header is
                    // removed first. The product is not in the signed string, so the signature
                    // stays valid.
                    request.Headers.Remove("X-DRADEREX-Client-Product");
                    request.Headers.TryAddWithoutValidation("X-DRADEREX-Client-Product", "client");
                    using var response = await _http.SendAsync(request);
	            }
	            catch
	            {
	            }
	        }

	        /// <summary>
	        /// Registers a phone-camera pairing session with the desktop and phone tokens.
	        /// </summary>
	        public async Task<PhoneCameraSessionResult> CreatePhoneCameraSessionAsync(
	            string sessionId,
	            string desktopToken,
	            string phoneToken,
	            string? authToken = null)
	        {
	            try
	            {
	                // A null authToken is sent as "default".
	                var payload = new Dictionary<string, object?>
	                {
	                    ["sessionId"] = sessionId,
	                    ["desktopToken"] = desktopToken,
	                    ["phoneToken"] = phoneToken,
	                    ["authToken"] = authToken ?? "default"
	                };
	                return await PostAsync<PhoneCameraSessionResult>($"{ApiBase}/api/phone-camera/session", payload)
	                    ?? new PhoneCameraSessionResult { Success = false, Error = "服务器响应为空" };
	            }
	            catch (Exception ex)
	            {
	                return new PhoneCameraSessionResult { Success = false, Error = "连接失败: " + ex.Message };
	            }
	        }

	        /// <summary>
	        /// Loads membership price tiers for the user.
	        /// </summary>
	        public async Task<MembershipPricingResult> GetMembershipPricingAsync(int userId, string token)
	        {
	            try
	            {
	                var payload = new Dictionary<string, object?>
	                {
	                    ["userId"] = userId,
	                    ["token"] = token,
	                    ["appType"] = "desktop"
	                };
	                return await PostAsync<MembershipPricingResult>($"{ApiBase}/api/membership/pricing", payload)
	                    ?? new MembershipPricingResult { Success = false, Error = "服务器响应为空" };
	            }
	            catch (Exception ex)
	            {
	                return new MembershipPricingResult { Success = false, Error = "档位加载失败: " + ex.Message };
	            }
	        }

	        /// <summary>
	        /// Unlike most methods here, there is no try/catch: network and format errors reach the
	        /// caller, and the null-forgiving operator means a null result is passed through
	        /// unchecked.
	        /// </summary>
	        internal Task<VideoSettlementResult> SubmitVideoSettlement(
	            int userId, string token, string username, string task)
	        {
	            return PostAsync<VideoSettlementResult>(
	                $"{ApiBase}{PrototypeStrings.VideoSettlementRoute()}",
	                new
	                {
	                    userId,
	                    token,
	                    username,
	                    task,
	                    apiVersion = 2,
	                    clientProduct = PrototypeStrings.ClientProduct()
	                })!;
	        }

	        /// <summary>
	        /// Unlike the other lookups, every failure returns null, so callers must handle a
	        /// missing result.
	        /// </summary>
	        public async Task<AdminLookupResult?> LookupAdminByUsernameAsync(string username)
	        {
	            try
	            {
	                var url = $"{ApiBase}/api/auth/admin-lookup?username={Uri.EscapeDataString(username)}";
	                return await GetAsync<AdminLookupResult>(url);
	            }
	            catch { return null; }
	        }

	        /// <summary>
	        /// Asks the backend to resolve a share link; uses the long client because resolution
	        /// can be slow, and lets exceptions propagate.
	        /// </summary>
	        public async Task<DouyinVideoResolveResult> ResolveDouyinVideoAsync(
	            string shareUrl,
	            string loginToken,
	            CancellationToken cancellationToken = default)
	        {
	            var json = JsonSerializer.Serialize(new Dictionary<string, object?>
	            {
	                ["shareUrl"] = shareUrl,
	                ["token"] = loginToken
	            });
	            // The login token travels in the JSON body, not as a bearer header.
	            using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBase}/api/client/douyin/resolve")
	            {
	                Content = new StringContent(json, Encoding.UTF8, "application/json")
	            };
	            // Hashes the same UTF-8 bytes that StringContent sends, keeping the signature
	            // consistent with the body.
	            ApplyClientAuthHeaders(request, Encoding.UTF8.GetBytes(json));
	            using var response = await _longHttp.SendAsync(request, cancellationToken);
	            var body = await response.Content.ReadAsStringAsync(cancellationToken);
	            return Deserialize<DouyinVideoResolveResult>(response, body) ?? new DouyinVideoResolveResult
	            {
	                Success = false,
	                Error = "服务器响应为空"
	            };
	        }

	        /// <summary>
	        /// Streams a video through a ".part" temp file so destinationPath only ever holds a
	        /// complete download.
	        /// </summary>
	        public async Task DownloadDouyinVideoAsync(
	            string downloadUrl,
	            string destinationPath,
	            IProgress<double>? progress = null,
	            CancellationToken cancellationToken = default)
	        {
	            // For "clip.mp4" the temp file is "clip.mp4.part".
	            var tempPath = destinationPath + ".part";
	            try
	            {
	                using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
	                // Signature headers are attached whatever host downloadUrl points to.
	                ApplyClientAuthHeaders(request, Array.Empty<byte>());
	                using var response = await _longHttp.SendAsync(
	                    request,
	                    HttpCompletionOption.ResponseHeadersRead,
	                    cancellationToken);
	                if (!response.IsSuccessStatusCode)
	                {
	                    var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
	                    string? error = null;
	                    try
	                    {
	                        using var document = JsonDocument.Parse(errorBody);
	                        if (document.RootElement.TryGetProperty("error", out var errorElement))
	                            error = errorElement.GetString();
	                    }
	                    catch (JsonException)
	                    {
	                    }
	                    throw new InvalidOperationException(
	                        error ?? $"视频下载失败：HTTP {(int)response.StatusCode}");
	                }

	                var totalBytes = response.Content.Headers.ContentLength;
	                // The nested using blocks close and flush the file before File.Move; moving a
	                // file that is still open would fail.
	                await using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken))
	                {
	                    await using (var output = new FileStream(
	                        tempPath,
	                        FileMode.Create,
	                        FileAccess.Write,
	                        FileShare.None,
	                        1024 * 1024,
	                        true))
	                    {
	                        var buffer = new byte[1024 * 1024];
	                        long copiedBytes = 0;
	                        int readBytes;
	                        while ((readBytes = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
	                        {
	                            await output.WriteAsync(buffer.AsMemory(0, readBytes), cancellationToken);
	                            copiedBytes += readBytes;
	                            // Math.Min caps the percentage at 100, e.g. 13 MiB read of a 12
	                            // MiB Content-Length still reports 100.
	                            if (totalBytes is > 0)
	                                progress?.Report(Math.Min(100.0, copiedBytes * 100.0 / totalBytes.Value));
	                        }
	                        await output.FlushAsync(cancellationToken);
	                    }
	                }
	                // Overwrites any existing destination only after the whole body has been
	                // written.
	                File.Move(tempPath, destinationPath, true);
	                progress?.Report(100);
	            }
	            catch
	            {
	                // On any failure, cancellation included, the partial temp file is removed; a
	                // failure to delete is ignored so the original exception is the one rethrown.
	                try
	                {
	                    File.Delete(tempPath);
	                }
	                catch
	                {
	                }
	                throw;
	            }
	        }

		        /// <summary>
		        /// Posts JSON and deserializes the reply. attempts limits how many sends are made,
		        /// and clientProduct overrides the "desktop" product header.
		        /// </summary>
		        private async Task<T?> PostAsync<T>(string url, object payload, int attempts = 1, string? clientProduct = null)
		        {
		            // Serialized once outside the loop so every retry sends, and hashes, identical
		            // bytes.
		            var body = JsonSerializer.SerializeToUtf8Bytes(payload);
		            // Retries happen immediately with no delay, only for HttpRequestException or
		            // TaskCanceledException while attempt < attempts; with attempts = 2 a second
		            // timeout or any other exception is thrown to the caller.
		            for (var attempt = 1; ; attempt++)
		            {
		                try
		                {
		                    // A new request is built on each attempt because an HttpRequestMessage
		                    // cannot be sent twice; this also gives each retry a fresh timestamp
		                    // and nonce.
		                    using var request = new HttpRequestMessage(HttpMethod.Post, url)
		                    {
		                        Content = new ByteArrayContent(body)
		                    };
		                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
		                    ApplyClientAuthHeaders(request, body, clientProduct);
		                    using var response = await _http.SendAsync(request);
		                    return Deserialize<T>(response, await response.Content.ReadAsStringAsync());
		                }
		                catch (Exception ex) when (attempt < attempts && ex is HttpRequestException or TaskCanceledException)
		                {
		                }
		            }
		        }

		        /// <summary>
		        /// Signed GET with an empty body hash and the default product header; exceptions
		        /// are left to the caller.
		        /// </summary>
		        private async Task<T?> GetAsync<T>(string url)
		        {
		            using var request = new HttpRequestMessage(HttpMethod.Get, url);
		            ApplyClientAuthHeaders(request, Array.Empty<byte>());
		            using var response = await _http.SendAsync(request);
		            return Deserialize<T>(response, await response.Content.ReadAsStringAsync());
		        }

		        /// <summary>
		        /// Overwrites any existing clientKeyId or clientPublicKey entries in the payload.
		        /// </summary>
		        private void EnsureClientCertificatePayload(Dictionary<string, object?> payload)
		        {
		            payload["clientKeyId"] = _clientIdentity.KeyId;
		            payload["clientPublicKey"] = _clientIdentity.PublicKey;
		        }

		        /// <summary>
		        /// Builds a signature over the request line and body and adds it with the client id
		        /// headers. Must be called after the URI and body are final, because both are
		        /// hashed.
		        /// </summary>
		        private void ApplyClientAuthHeaders(HttpRequestMessage request, byte[] body, string? clientProduct = null)
		        {
		            // Unix time in seconds, sent both in a header and inside the signed string.
		            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
		            // 16 random bytes give a 32-character lowercase hex nonce, different for every
		            // request.
		            var nonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
		            // PathAndQuery includes the query string, so query parameters are covered by
		            // the signature; a request with no URI signs "/".
		            var path = request.RequestUri?.PathAndQuery ?? "/";
		            // SHA-256 of the exact body bytes as 64 lowercase hex chars; an empty GET body
		            // still gets the hash of zero bytes.
		            var bodyHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(body)).ToLowerInvariant();
		            // The signed string joins timestamp, nonce, method, path and body hash with
		            // dots, e.g. "<ts>.<nonce>.POST./api/auth/login.<hash>". Product and version
		            // headers are not part of it.
		            var canonical = $"{timestamp}.{nonce}.{request.Method.Method}.{path}.{bodyHash}";
		            // TryAddWithoutValidation appends to an existing header rather than replacing
		            // it, which is why LogoutAsync removes this header before re-adding it.
		            request.Headers.TryAddWithoutValidation("X-DRADEREX-Client-Product", clientProduct ?? "desktop");
		            request.Headers.TryAddWithoutValidation("X-DRADEREX-Client-Version", UpdateService.CurrentVersion);
		            request.Headers.TryAddWithoutValidation("X-DRADEREX-Client-Key-Id", _clientIdentity.KeyId);
		            request.Headers.TryAddWithoutValidation("X-DRADEREX-Timestamp", timestamp);
		            request.Headers.TryAddWithoutValidation("X-DRADEREX-Nonce", nonce);
		            // The signature is computed by the client identity over the canonical string.
		            request.Headers.TryAddWithoutValidation("X-DRADEREX-Signature", _clientIdentity.Sign(canonical));
		        }

		/// <summary>
		/// Turns a response body into T; throws for empty or HTML bodies, and for malformed JSON
		/// returns a failed fallback result when T allows one.
		/// </summary>
		private static T? Deserialize<T>(HttpResponseMessage response, string json)
	        {
	            // Strips a leading UTF-8 BOM and whitespace, which would otherwise make the parser
	            // reject a valid payload.
	            var normalized = json.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
	            if (string.IsNullOrWhiteSpace(normalized))
	                throw new InvalidOperationException($"服务器返回空响应（HTTP {(int)response.StatusCode}）");
	            // A body starting with '<' is taken to be an HTML error page from a proxy or
	            // server and is not parsed.
	            if (normalized.StartsWith('<'))
	                throw new InvalidOperationException($"服务器返回 HTML 错误页（HTTP {(int)response.StatusCode}）");
	            try
	            {
	                return JsonSerializer.Deserialize<T>(normalized, _json);
	            }
	            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
	            {
	                // Every parse failure is logged with the raw body before any fallback is
	                // tried.
	                LogInvalidServerResponse(typeof(T).Name, response, normalized, ex);
	                // The fallback lets callers that only check Success or Valid see a normal
	                // failed result instead of an exception.
	                if (TryCreateFallbackResponse(response, out T? fallback))
	                    return fallback;
	               throw new InvalidOperationException($"服务器返回格式异常（HTTP {(int)response.StatusCode}）", ex);
	            }
	        }

	        /// <summary>
	        /// Builds a failed T via reflection; returns false when T has no usable parameterless
	        /// constructor.
	        /// </summary>
	        private static bool TryCreateFallbackResponse<T>(HttpResponseMessage response, out T? fallback)
	        {
	            fallback = default;
	            object? instance;
	            try
	            {
	                // Activator.CreateInstance throws for types without a public parameterless
	                // constructor, and that case is treated as "no fallback".
	                instance = Activator.CreateInstance(typeof(T));
	            }
	            catch
	            {
	                return false;
	            }
	            if (instance == null)
	                return false;

	            // Each property below is set only if T has it, so the same code fits result types
	            // that use Success, Valid, Error, Message or Code in any mix.
	            var message = $"服务器返回格式异常（HTTP {(int)response.StatusCode}）";
	            SetObjectProperty(instance, "Success", false);
	            SetObjectProperty(instance, "Valid", false);
	            SetObjectProperty(instance, "Error", message);
	            SetObjectProperty(instance, "Message", message);
	            SetObjectProperty(instance, "Code", "BAD_RESPONSE");
	            fallback = (T)instance;
	            return true;
	        }

	        /// <summary>
	        /// Sets a public property by case-insensitive name, doing nothing when it is absent,
	        /// read-only, or of a type other than bool or string.
	        /// </summary>
	        private static void SetObjectProperty(object target, string name, object value)
	        {
	            var property = target.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
	            if (property == null || !property.CanWrite)
	                return;
	            // A bool is written only when both the property and the value are bool.
	            if (property.PropertyType == typeof(bool) && value is bool boolValue)
	            {
	                property.SetValue(target, boolValue);
	                return;
	            }
	            // Any value is written as text to a string property.
	            if (property.PropertyType == typeof(string))
	                property.SetValue(target, value.ToString());
	        }

	        /// <summary>
	        /// Appends a diagnostic entry to network.log under LocalApplicationData; any I/O error
	        /// is swallowed so logging never affects the request result.
	        /// </summary>
	        private static void LogInvalidServerResponse(string targetName, HttpResponseMessage response, string json, Exception exception)
	        {
	            try
	            {
	                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariNia", "logs");
	                Directory.CreateDirectory(logDir);
	                // Bodies over 4000 characters are cut to their first 4000 and marked as
	                // truncated, keeping each log entry bounded.
	                var safeJson = json.Length > 4000 ? json[..4000] + "...<truncated>" : json;
	                var logPath = Path.Combine(logDir, "network.log");
	                var entry =
	                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] Deserialize target={targetName} status={(int)response.StatusCode} uri={response.RequestMessage?.RequestUri}\n" +
	                    exception + "\n" + safeJson + "\n\n";
	                File.AppendAllText(logPath, entry);
	            }
	            catch
	            {
	            }
	        }
}
