// Stand-in for the product's backend (sign-in, billing and asset services), written so the desktop client can run.
// It does real work from its inputs, no canned answers: accounts with PBKDF2-hashed passwords, SMS codes written to
// this console instead of sent, one session per account, orders that stay unpaid, an audio-lease route that always
// refuses, settlement that refuses for want of balance, and catalogues/downloads built from the files of the data folder.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 --data <folder>
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Backend;
using Microsoft.AspNetCore.StaticFiles;
using static H;

var builder = WebApplication.CreateBuilder(args);
var dataArg = builder.Configuration["data"];
if (string.IsNullOrWhiteSpace(dataArg))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 --data <folder>");
    return 2;
}
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var store = new Store(Path.GetFullPath(dataArg));
store.Load();
var uploads = Path.Combine(store.DataDir, "uploads");
var app = builder.Build();
Console.WriteLine($"[backend] data folder {store.DataDir}");

app.Use(async (ctx, next) =>
{
    try { await next(); }
    catch (Exception e) when (!ctx.Response.HasStarted)
    {
        Console.WriteLine($"[error] {ctx.Request.Method} {ctx.Request.Path}: {e}");
        ctx.Response.Clear();
        ctx.Response.StatusCode = 500;
        await ctx.Response.WriteAsJsonAsync(new { success = false, error = "服务器内部错误", code = "SERVER_ERROR" });
    }
});

// ---- helpers that read or change the state: call them under store.Gate ----
Account? ByPhone(string phone) => store.S.Accounts.FirstOrDefault(a => a.Phone == phone);
Account? ById(int id) => store.S.Accounts.FirstOrDefault(a => a.Id == id);

// The account of a live (not kicked) token; userId, when given, must be the token's user.
(Account? A, IResult? Error) Authorize(string? token, int? userId = null)
{
    var s = string.IsNullOrEmpty(token) ? null : store.S.Sessions.FirstOrDefault(x => x.Token == token && x.KickedAt == null);
    var a = s == null ? null : ById(s.UserId);
    if (a == null || (userId.HasValue && userId.Value != a.Id)) return (null, TokenInvalid());
    return StatusError(a) is { } e ? (null, e) : (a, null);
}

// Checks and consumes an SMS code; answers the error, or null when the code is right.
IResult? UseSms(string phone, string type, string? code)
{
    var entry = store.S.SmsCodes.FirstOrDefault(c => c.Phone == phone && c.Type == type);
    if (entry == null) return Err(400, "INVALID_SMS_CODE", "验证码错误，请先获取验证码");
    if (entry.ExpiresAt < DateTime.Now)
    {
        store.S.SmsCodes.Remove(entry);
        store.Save();
        return Err(400, "SMS_CODE_EXPIRED", "验证码已过期，请重新获取");
    }
    if (entry.Code != (code ?? "").Trim())
    {
        if (++entry.FailedAttempts >= 5) store.S.SmsCodes.Remove(entry);
        store.Save();
        return entry.FailedAttempts >= 5
            ? Err(400, "TOO_MANY_ATTEMPTS", "尝试次数过多，请重新获取验证码")
            : Err(400, "INVALID_SMS_CODE", "验证码错误");
    }
    store.S.SmsCodes.Remove(entry);
    store.Save();
    return null;
}

// One session per account: a new login kicks the previous tokens.
IResult StartSession(Account a, JsonElement b)
{
    var now = DateTime.Now;
    foreach (var old in store.S.Sessions.Where(s => s.UserId == a.Id && s.KickedAt == null)) old.KickedAt = now;
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    store.S.Sessions.Add(new Session
    {
        Token = token, UserId = a.Id, DeviceId = S(b, "deviceId") ?? "", CreatedAt = now,
        ClientKeyId = S(b, "clientKeyId") ?? "", ClientPublicKey = S(b, "clientPublicKey") ?? ""
    });
    store.Save();
    Console.WriteLine($"[login] #{a.Id} {a.Phone} device {S(b, "deviceId")}");
    return Results.Json(new { success = true, token, user = Membership.UserJson(a) });
}

// ---- accounts ----
app.MapPost("/api/auth/sms/send", async (HttpRequest req) =>
{
    var b = await Body(req);
    var phone = T(S(b, "phone"));
    var type = T(S(b, "type"));
    if (!PhoneRx.IsMatch(phone)) return Err(400, "INVALID_PHONE", "手机号格式不正确");
    if (type is not ("login" or "register" or "reset_password")) return Err(400, "INVALID_REQUEST", "验证码类型无效");
    lock (store.Gate)
    {
        var known = ByPhone(phone) != null;
        if (type == "register" && known) return Err(400, "PHONE_ALREADY_REGISTERED", "该手机号已注册，请直接登录");
        // A login code also goes to an unknown phone: the client then offers registration with that same code.
        if (type == "reset_password" && !known) return Err(404, "PHONE_NOT_REGISTERED", "该手机号尚未注册，请先注册");
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        store.S.SmsCodes.RemoveAll(c => (c.Phone == phone && c.Type == type) || c.ExpiresAt < DateTime.Now);
        store.S.SmsCodes.Add(new SmsCode { Phone = phone, Type = type, Code = code, ExpiresAt = DateTime.Now.AddMinutes(5) });
        store.Save();
        Console.WriteLine($"[sms] {phone} {type} {code}");
    }
    return Results.Json(new { success = true, message = "验证码已发送" });
});

app.MapPost("/api/auth/register", async (HttpRequest req) =>
{
    var b = await Body(req);
    var phone = T(S(b, "phone"));
    var password = S(b, "password") ?? "";
    if (!PhoneRx.IsMatch(phone)) return Err(400, "INVALID_PHONE", "手机号格式不正确");
    if (password.Length < 6) return Err(400, "PASSWORD_TOO_SHORT", "密码至少6位");
    if (password != (S(b, "confirmPassword") ?? "")) return Err(400, "PASSWORD_MISMATCH", "两次输入的密码不一致");
    var hash = Passwords.Hash(password);
    lock (store.Gate)
    {
        if (ByPhone(phone) != null) return Err(400, "PHONE_ALREADY_REGISTERED", "该手机号已注册，请直接登录");
        var codeType = store.S.SmsCodes.Any(c => c.Phone == phone && c.Type == "register") ? "register" : "login";
        if (UseSms(phone, codeType, S(b, "smsCode") ?? S(b, "code")) is { } bad) return bad;
        var a = new Account { Id = store.S.NextUserId++, Username = phone, Phone = phone, PasswordHash = hash, CreatedAt = DateTime.Now };
        store.S.Accounts.Add(a);
        Console.WriteLine($"[account] registered #{a.Id} {phone}");
        return StartSession(a, b);
    }
});

app.MapPost("/api/auth/login", async (HttpRequest req) =>
{
    var b = await Body(req);
    var account = T(S(b, "account") ?? S(b, "phone"));
    Account? a;
    string hash;
    lock (store.Gate)
    {
        a = ByPhone(account) ?? store.S.Accounts.FirstOrDefault(x => x.Username == account);
        hash = a?.PasswordHash ?? "";
    }
    if (a == null) return Err(404, "PHONE_NOT_REGISTERED", "该手机号尚未注册，请先注册");
    if (!Passwords.Verify(S(b, "password") ?? "", hash)) return Err(401, "INVALID_PASSWORD", "手机号或密码错误");
    lock (store.Gate) return StatusError(a) ?? StartSession(a, b);
});

app.MapPost("/api/auth/sms/login", async (HttpRequest req) =>
{
    var b = await Body(req);
    var phone = T(S(b, "phone"));
    lock (store.Gate)
    {
        var a = ByPhone(phone);
        if (a == null) return Err(404, "PHONE_NOT_REGISTERED", "该手机号尚未注册，请先注册");
        return UseSms(phone, "login", S(b, "code")) ?? StatusError(a) ?? StartSession(a, b);
    }
});

app.MapPost("/api/auth/password/reset", async (HttpRequest req) =>
{
    var b = await Body(req);
    var phone = T(S(b, "phone"));
    var password = S(b, "newPassword") ?? "";
    if (!PhoneRx.IsMatch(phone)) return Err(400, "INVALID_PHONE", "手机号格式不正确");
    if (password.Length < 6) return Err(400, "PASSWORD_TOO_SHORT", "密码至少6位");
    if (password != (S(b, "confirmPassword") ?? "")) return Err(400, "PASSWORD_MISMATCH", "两次输入的密码不一致");
    var hash = Passwords.Hash(password);
    lock (store.Gate)
    {
        var a = ByPhone(phone);
        if (a == null) return Err(404, "PHONE_NOT_REGISTERED", "该手机号尚未注册，请先注册");
        if (UseSms(phone, "reset_password", S(b, "code")) is { } bad) return bad;
        a.PasswordHash = hash;
        store.Save();
        Console.WriteLine($"[account] #{a.Id} password reset");
    }
    return Results.Json(new { success = true, message = "密码已重置" });
});

app.MapPost("/api/auth/verify", async (HttpRequest req) =>
{
    var b = await Body(req);
    var token = S(b, "token");
    var product = T(S(b, "product"));
    static IResult No(string code, string error) => Results.Json(new { valid = false, code, error });
    lock (store.Gate)
    {
        var s = string.IsNullOrEmpty(token) ? null : store.S.Sessions.FirstOrDefault(x => x.Token == token);
        var a = s == null ? null : ById(s.UserId);
        if (s == null || a == null) return No("TOKEN_INVALID", "登录已失效，请重新登录");
        if (s.KickedAt != null) return No("DEVICE_CONFLICT", "账号已在其他设备登录，请重新登录");
        if (I(b, "userId") != a.Id) return No("TOKEN_INVALID", "登录已失效，请重新登录");
        if (a.Status is "disabled" or "frozen") return No("ACCOUNT_DISABLED", "该账号已停用，请联系客服");
        if (a.Status == "banned") return No("ACCOUNT_BANNED", "该账号已被封禁");
        var (has, had) = product switch
        {
            "monitor" => (Membership.Any(a), false),
            "main_client" => (true, false),
            "douyin_audio" or "douyin_video" => (Membership.Trial(a) || Membership.Vip(a), a.IsTrial || a.VipExpireTime != null),
            "video_live" => (Membership.Trial(a) || Membership.Svip(a), a.IsTrial || a.SvipExpireTime != null),
            _ => (Membership.Any(a), a.IsTrial || a.VipExpireTime != null || a.SvipExpireTime != null || a.ExportPassExpire != null)
        };
        if (!has)
            return had ? No("MEMBERSHIP_EXPIRED", "账号授权已到期，请续费后继续使用") : No("NO_PERMISSION", "当前账号未开通该功能权限");
        return Results.Json(new { valid = true, user = Membership.UserJson(a) });
    }
});

app.MapPost("/api/auth/update", async (HttpRequest req) =>
{
    var b = await Body(req);
    var name = S(b, "name")?.Trim();
    var newPassword = S(b, "newPassword");
    var code = S(b, "code");
    var oldPassword = S(b, "oldPassword");
    lock (store.Gate)
    {
        var (a, err) = Authorize(S(b, "token"), I(b, "userId") ?? -1);
        if (a == null) return err!;
        if (name == null && string.IsNullOrEmpty(newPassword)) return Err(400, "INVALID_REQUEST", "没有需要修改的内容");
        if (name != null)
        {
            if (name.Length is 0 or > 32 || name.Equals("TrustedSubscription", StringComparison.OrdinalIgnoreCase))
                return Err(400, "INVALID_NAME", "名称不能为空，且不超过32个字符");
            if (store.S.Accounts.Any(x => x.Id != a.Id && (x.Username == name || x.Phone == name)))
                return Err(400, "NAME_TAKEN", "该名称已被使用");
        }
        if (!string.IsNullOrEmpty(newPassword))
        {
            if (newPassword.Length < 6) return Err(400, "PASSWORD_TOO_SHORT", "密码至少6位");
            if (!string.IsNullOrEmpty(code))
            {
                if (UseSms(a.Phone, "reset_password", code) is { } bad) return bad;
            }
            else if (!string.IsNullOrEmpty(oldPassword))
            {
                if (!Passwords.Verify(oldPassword, a.PasswordHash)) return Err(400, "INVALID_PASSWORD", "原密码错误");
            }
            else return Err(400, "VERIFICATION_REQUIRED", "修改密码需要原密码或短信验证码");
            a.PasswordHash = Passwords.Hash(newPassword);
            Console.WriteLine($"[account] #{a.Id} password changed");
        }
        if (name != null) a.Username = name;
        store.Save();
        return Results.Json(new { success = true });
    }
});

app.MapPost("/api/auth/avatar", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return Err(400, "INVALID_REQUEST", "请以表单方式上传头像");
    var form = await req.ReadFormAsync();
    Account? a;
    lock (store.Gate)
    {
        IResult? err;
        (a, err) = Authorize(form["token"].ToString(), int.TryParse(form["userId"], out var uid) ? uid : -1);
        if (a == null) return err!;
    }
    var file = form.Files.GetFile("avatar");
    if (file == null || file.Length == 0) return Err(400, "INVALID_FILE", "请选择头像图片");
    if (file.Length > 5 * 1024 * 1024) return Err(400, "FILE_TOO_LARGE", "头像图片不能超过 5 MB");
    var ext = (file.ContentType ?? "").ToLowerInvariant() switch
    {
        "image/png" => ".png", "image/gif" => ".gif", "image/webp" => ".webp", "image/jpeg" or "image/jpg" or "image/pjpeg" => ".jpg",
        _ => Path.GetExtension(file.FileName).ToLowerInvariant() switch
        {
            ".png" => ".png", ".gif" => ".gif", ".webp" => ".webp", ".jpg" or ".jpeg" => ".jpg", _ => null
        }
    };
    if (ext == null) return Err(400, "UNSUPPORTED_FILE_TYPE", "仅支持 PNG、GIF、WEBP、JPEG 图片");
    var name = $"avatar-{a.Id}-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8))}{ext}";
    await using (var output = File.Create(Path.Combine(uploads, name))) await file.CopyToAsync(output);
    string avatar;
    lock (store.Gate)
    {
        var old = a.Avatar;
        a.Avatar = avatar = "/uploads/" + name;
        store.Save();
        if (old != null && old.StartsWith($"/uploads/avatar-{a.Id}-", StringComparison.Ordinal))
            File.Delete(Path.Combine(uploads, old["/uploads/".Length..]));
    }
    return Results.Json(new { success = true, avatar });
});

app.MapGet("/uploads/{file}", (string file) => SendFile(uploads, file));

app.MapPost("/api/auth/logout", (HttpRequest req) =>
{
    var token = Bearer(req);
    lock (store.Gate)
        if (!string.IsNullOrEmpty(token) && store.S.Sessions.RemoveAll(s => s.Token == token) > 0) store.Save();
    return Results.Json(new { success = true });
});

app.MapPost("/api/client/dashboard", async (HttpRequest req) =>
{
    var b = await Body(req);
    var config = store.LoadConfig();
    lock (store.Gate)
    {
        var answer = new Dictionary<string, object?>
        {
            ["success"] = true,
            ["serverTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["serverVersion"] = ServerVersion,
            ["totalMembers"] = store.S.Accounts.Count,
            ["activeMembers"] = store.S.Accounts.Count(Membership.Any),
            ["announcement"] = config.Announcement,
        };
        if (Authorize(S(b, "token"), I(b, "userId")).A is { } a) answer["user"] = Membership.UserJson(a);
        return Results.Json(answer);
    }
});

app.MapGet("/api/admin/contact", (HttpRequest req) =>
{
    var adminId = req.Query["adminId"].ToString();
    if (adminId != "" && adminId != "1") return Err(404, "NOT_FOUND", "未找到该管理员");
    var c = store.LoadConfig().Contact;
    return Results.Json(new
    {
        success = true,
        data = new { phone = c.Phone, wechat = c.Wechat, adminName = c.AdminName, wechatQr = Abs(req, c.WechatQr), alipayQr = Abs(req, c.AlipayQr) }
    });
});

app.MapGet("/api/auth/admin-lookup", (HttpRequest req) =>
{
    var username = req.Query["username"].ToString().Trim();
    var c = store.LoadConfig().Contact;
    if (username == "" || username != c.AdminName) return Err(404, "NOT_FOUND", "未找到该管理员");
    return Results.Json(new { success = true, data = new { id = 1, adminName = c.AdminName } });
});

// ---- billing ----
app.MapGet("/api/payment/info", (HttpRequest req) =>
{
    var p = store.LoadConfig().Payment;
    return Results.Json(new
    {
        success = true, alipayEnabled = p.AlipayEnabled, wechatpayEnabled = p.WechatpayEnabled,
        onlinePaymentEnabled = p.AlipayEnabled || p.WechatpayEnabled, wechat = p.Wechat, phone = p.Phone, wechatQrCode = Abs(req, p.WechatQrCode)
    });
});

app.MapPost("/api/membership/pricing", async (HttpRequest req) =>
{
    var b = await Body(req);
    lock (store.Gate)
        if (Authorize(S(b, "token"), I(b, "userId")).Error is { } err) return err;
    var plans = store.LoadConfig().Plans.ToDictionary(
        kv => kv.Key, kv => new { amount = Money(kv.Value.Amount), enabled = kv.Value.Enabled, downloadLimit = kv.Value.DownloadLimit });
    return Results.Json(new { success = true, data = new { plans } });
});

app.MapPost("/api/membership/create-payment", async (HttpRequest req) =>
{
    var b = await Body(req);
    var planType = T(S(b, "planType"));
    var channel = T(S(b, "payChannel"));
    var config = store.LoadConfig();
    lock (store.Gate)
    {
        var (a, err) = Authorize(S(b, "token"), I(b, "userId"));
        if (a == null) return err!;
        if (!config.Plans.TryGetValue(planType, out var plan) || !plan.Enabled) return Err(400, "PLAN_UNAVAILABLE", "该套餐暂未开放");
        var channelOn = channel switch { "alipay" => config.Payment.AlipayEnabled, "wxpay" => config.Payment.WechatpayEnabled, _ => false };
        if (!channelOn) return Err(400, "PAY_CHANNEL_UNAVAILABLE", "该支付方式暂未开通");
        string orderNo;
        do orderNo = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        while (store.S.Orders.Any(o => o.OrderNo == orderNo));
        var order = new Order
        {
            OrderNo = orderNo, UserId = a.Id, PlanType = planType, Amount = Money(plan.Amount), PayChannel = channel,
            PayMode = S(b, "payMode") ?? "", Status = "pending", CreatedAt = DateTime.Now
        };
        store.S.Orders.Add(order);
        store.Save();
        Console.WriteLine($"[order] {orderNo} #{a.Id} {planType} {order.Amount} {channel} (pending; this server takes no payment)");
        return Results.Json(new { success = true, paid = false, paymentRequired = true, orderNo, paymentUrl = $"{req.Scheme}://{req.Host}/pay/{orderNo}" });
    }
});

app.MapGet("/pay/{orderNo}", (string orderNo) =>
{
    Order? o;
    lock (store.Gate) o = store.S.Orders.FirstOrDefault(x => x.OrderNo == orderNo);
    string E(string s) => WebUtility.HtmlEncode(s);
    var body = o == null
        ? "<h1>订单不存在</h1>"
        : $"<h1>订单 {E(o.OrderNo)}</h1><table><tr><th>套餐</th><td>{E(PlanName(o.PlanType))}</td></tr>" +
          $"<tr><th>金额</th><td>¥{E(o.Amount)}</td></tr><tr><th>支付方式</th><td>{(o.PayChannel == "wxpay" ? "微信支付" : "支付宝")}</td></tr>" +
          $"<tr><th>状态</th><td>{(o.Status == "paid" ? "已支付" : "待支付")}</td></tr><tr><th>创建时间</th><td>{o.CreatedAt:yyyy-MM-dd HH:mm:ss}</td></tr></table>" +
          "<p>本服务器不提供在线支付，订单不会在此完成支付。如需开通会员，请联系客服。</p>";
    return Results.Content($"<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>订单支付</title></head><body>{body}</body></html>",
        "text/html; charset=utf-8", Encoding.UTF8, o == null ? 404 : 200);
});

app.MapGet("/api/membership/payment-status", (HttpRequest req) =>
{
    var orderNo = req.Query["orderNo"].ToString();
    lock (store.Gate)
    {
        var (a, err) = Authorize(Bearer(req));
        if (a == null) return err!;
        var o = store.S.Orders.FirstOrDefault(x => x.OrderNo == orderNo && x.UserId == a.Id);
        if (o == null) return Err(404, "ORDER_NOT_FOUND", "订单不存在");
        return Results.Json(new { success = true, paid = o.Status == "paid", status = o.Status, orderNo = o.OrderNo });
    }
});

app.MapPost("/api/client/video/settle", async (HttpRequest req) =>
{
    var b = await Body(req);
    lock (store.Gate)
    {
        var (a, err) = Authorize(S(b, "token"), I(b, "userId"));
        if (a == null) return err!;
        Console.WriteLine($"[settle] #{a.Id} refused: no balance");
        return Results.Json(new
        {
            success = false, code = "INSUFFICIENT_BALANCE", error = "余额不足，请先充值",
            billingUserId = a.Id, remaining = 0, limit = 0, balance = 0, trialRemaining = 0
        }, statusCode: 403);
    }
});

app.MapPost("/api/client/audio/lease", async (HttpRequest req) =>
{
    var b = await Body(req);
    lock (store.Gate)
    {
        var a = Authorize(S(b, "token") ?? Bearer(req)).A;
        if (a == null)
            return Results.Json(new { success = false, ok = false, code = "TOKEN_INVALID", error = "登录已失效，请重新登录" }, statusCode: 401);
        Console.WriteLine($"[lease] #{a.Id} {S(b, "product")}: refused (this server signs no audio licence)");
    }
    return Results.Json(new { success = false, ok = false, code = "CLIENT_KEY_INACTIVE", error = "此服务器不签发音频授权" }, statusCode: 403);
});

app.MapPost("/api/auth/register-check", () => Results.Json(new { success = true, paid = false }));

// ---- assets ----
var audioRoot = Path.Combine(store.DataDir, "videohao-audio");

app.MapGet("/api/client/assets/videohao-audio", (HttpRequest req) =>
{
    lock (store.Gate)
        if (Authorize(Bearer(req)).Error is { } err) return err;
    if (!Directory.Exists(audioRoot)) return Err(404, "NOT_ENABLED", "服务器尚未启用云端音效库");
    var industries = new List<object>();
    foreach (var industry in Dirs(audioRoot))
    {
        var products = new List<object>();
        foreach (var product in Dirs(industry))
        {
            string i = Path.GetFileName(industry), p = Path.GetFileName(product);
            // male.* and female.* are the product's two voices; otherwise its first file is the one pack.
            var voices = Directory.EnumerateFiles(product).Where(f => Path.GetFileNameWithoutExtension(f) is "male" or "female")
                .Order(StringComparer.Ordinal).Select(f => (p + ":" + Path.GetFileNameWithoutExtension(f), f)).ToList();
            if (voices.Count == 0 && FirstFile(product) is { } single) voices.Add((p, single));
            foreach (var (key, file) in voices)
            {
                var f = new FileInfo(file);
                products.Add(new
                {
                    key, name = p,
                    version = f.LastWriteTimeUtc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                    durationSeconds = f.Extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) ? WavSeconds(file) : 0,
                    fileSize = f.Length,
                    sha256 = Sha256(f),
                    downloadUrl = $"/api/client/assets/videohao-audio/download/{Uri.EscapeDataString(i)}/{Uri.EscapeDataString(p)}/{Uri.EscapeDataString(f.Name)}"
                });
            }
        }
        industries.Add(new { key = Path.GetFileName(industry), name = Path.GetFileName(industry), products });
    }
    return Results.Json(new { success = true, industries });
});

app.MapGet("/api/client/assets/videohao-audio/download/{industry}/{product}/{file}", (HttpRequest req, string industry, string product, string file) =>
{
    lock (store.Gate)
        if (Authorize(Bearer(req)).Error is { } err) return err;
    return Child(Child(audioRoot, industry), product) is { } dir ? SendFile(dir, file) : Err(404, "NOT_FOUND", "音效文件不存在");
});

var douyinRoot = Path.Combine(store.DataDir, "douyin");
string? DouyinFile(string id) =>
    !IdRx.IsMatch(id) || !Directory.Exists(douyinRoot) ? null
        : Directory.EnumerateFiles(douyinRoot, id + ".*")
            .Where(f => Path.GetFileName(f).StartsWith(id + ".", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal).FirstOrDefault();

app.MapPost("/api/client/douyin/resolve", async (HttpRequest req) =>
{
    var b = await Body(req);
    lock (store.Gate)
        if (Authorize(S(b, "token")).Error is { } err) return err;
    var match = UrlRx.Match(S(b, "shareUrl") ?? "");
    if (!match.Success || !Uri.TryCreate(match.Value, UriKind.Absolute, out var uri)) return Err(400, "INVALID_SHARE_URL", "未找到分享链接");
    var id = Uri.UnescapeDataString(uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "");
    if (id == "") return Err(400, "INVALID_SHARE_URL", "分享链接中没有视频编号");
    if (DouyinFile(id) is not { } file) return Err(404, "VIDEO_NOT_FOUND", "未找到该视频");
    var f = new FileInfo(file);
    var stem = Path.GetFileNameWithoutExtension(file);
    var title = stem.StartsWith(id + ".", StringComparison.Ordinal) && stem.Length > id.Length + 1 ? stem[(id.Length + 1)..] : stem;
    var ext = f.Extension.ToLowerInvariant();
    var url = $"{req.Scheme}://{req.Host}/api/client/douyin/download/{Uri.EscapeDataString(id)}";
    return Results.Json(new
    {
        success = true, title, coverUrl = "", previewUrl = url, downloadUrl = url, extension = ext, fileSize = f.Length,
        duration = ext is ".mp4" or ".mov" or ".m4v" ? Mp4Seconds(file) : 0
    });
});

app.MapGet("/api/client/douyin/download/{id}", (string id) =>
    DouyinFile(id) is { } file ? Results.File(file, ContentType(file), enableRangeProcessing: true) : Err(404, "VIDEO_NOT_FOUND", "未找到该视频"));

app.MapPost("/api/client/heartbeat", async (HttpRequest req) =>
{
    var b = await Body(req);
    var token = Bearer(req);
    lock (store.Gate)
    {
        var (a, err) = Authorize(token);
        if (a == null) return err!;
        var product = T(S(b, "product"));
        var h = store.S.Heartbeats.FirstOrDefault(x => x.Token == token && x.Product == product);
        if (h == null) store.S.Heartbeats.Add(h = new Heartbeat { Token = token!, Product = product });
        h.UserId = a.Id;
        h.DeviceId = S(b, "deviceId") ?? "";
        h.Active = S(b, "active") is not ("false" or "0");
        h.At = DateTime.Now;
        store.Save();
    }
    return Results.Json(new { success = true });
});

app.MapPost("/api/phone-camera/session", async (HttpRequest req) =>
{
    var b = await Body(req);
    var sessionId = T(S(b, "sessionId"));
    if (sessionId == "") return Err(400, "INVALID_REQUEST", "缺少会话编号");
    lock (store.Gate)
    {
        if (Authorize(S(b, "authToken")).Error is { } err) return err;
        var c = store.S.CameraSessions.FirstOrDefault(x => x.SessionId == sessionId);
        if (c == null) store.S.CameraSessions.Add(c = new CameraSession { SessionId = sessionId });
        c.DesktopToken = S(b, "desktopToken") ?? "";
        c.PhoneToken = S(b, "phoneToken") ?? "";
        c.AuthToken = S(b, "authToken") ?? "";
        c.CreatedAt = DateTime.Now;
        store.Save();
    }
    return Results.Json(new { success = true });
});

// Phone camera relay: the latest JPEG frame per session, kept in memory; sessions last 30 minutes.
var phoneFrames = new ConcurrentDictionary<string, (byte[] Jpeg, DateTime At)>();
var phoneCommands = new ConcurrentDictionary<string, string>();
IResult? PhoneSession(string id, string? token, bool phone, out DateTime expires)
{
    CameraSession? c;
    lock (store.Gate) c = store.S.CameraSessions.FirstOrDefault(x => x.SessionId == id);
    expires = c == null ? default : c.CreatedAt.AddMinutes(30);
    if (c == null || string.IsNullOrEmpty(token) || token != (phone ? c.PhoneToken : c.DesktopToken)) return Err(403, "FORBIDDEN", "无效的会话");
    return DateTime.Now > expires ? Err(410, "SESSION_EXPIRED", "会话已过期") : null;
}

app.MapGet("/phone-camera/{id}/{role}", (string id, string role) =>
    role is "desktop" or "phone" ? Results.Content(PhoneCameraPage.Html, "text/html; charset=utf-8") : Err(404, "NOT_FOUND", "页面不存在"));

app.MapPost("/api/phone-camera/{id}/frame", async (HttpRequest req, string id) =>
{
    if (PhoneSession(id, req.Query["token"], true, out _) is { } e) return e;
    using var ms = new MemoryStream();
    await req.Body.CopyToAsync(ms);
    phoneFrames[id] = (ms.ToArray(), DateTime.Now);
    return Results.Text(phoneCommands.GetValueOrDefault(id, ""));
});

app.MapGet("/api/phone-camera/{id}/frame", (HttpContext ctx, string id) =>
{
    var e = PhoneSession(id, ctx.Request.Query["token"], false, out var expires);
    if (expires != default) ctx.Response.Headers["X-Expires-At"] = new DateTimeOffset(expires).ToUnixTimeSeconds().ToString();
    if (e != null) return e;
    return phoneFrames.TryGetValue(id, out var f) && DateTime.Now - f.At < TimeSpan.FromSeconds(3)
        ? Results.Bytes(f.Jpeg, "image/jpeg") : Results.NoContent();
});

app.MapPost("/api/phone-camera/{id}/command", async (HttpRequest req, string id) =>
{
    if (PhoneSession(id, req.Query["token"], false, out _) is { } e) return e;
    phoneCommands[id] = await new StreamReader(req.Body).ReadToEndAsync();
    return Results.Json(new { success = true });
});

// ---- update ----
app.MapPost("/api/client/update/check", async (HttpRequest req) =>
{
    var b = await Body(req);
    var manifest = store.LoadUpdate();
    var current = ParseVersion(S(b, "appVersion"));
    if (manifest == null || ParseVersion(manifest.Version) is not { } latest || (current != null && latest <= current))
        return Results.Json(new { success = true, update = (object?)null });
    var path = IsPlainName(manifest.File) ? Path.Combine(store.DataDir, manifest.File) : null;
    if (path == null || !File.Exists(path)) return Err(404, "UPDATE_FILE_MISSING", "更新文件缺失");
    var f = new FileInfo(path);
    return Results.Json(new
    {
        success = true,
        update = new
        {
            version = manifest.Version, downloadUrl = "/downloads/" + Uri.EscapeDataString(manifest.File), changelog = manifest.Changelog,
            mandatory = manifest.Mandatory, fileSize = f.Length, sha256 = Sha256(f)
        }
    });
});

app.MapGet("/downloads/{file}", (string file) =>
    store.LoadUpdate() is { } m && m.File == file ? SendFile(store.DataDir, file) : Err(404, "NOT_FOUND", "文件不存在"));

app.MapFallback(() => Err(404, "NOT_FOUND", "接口不存在"));

app.Run();
return 0;

// Pure helpers: request reading, answers, files.
static class H
{
    public const string ServerVersion = "1.0.0";
    public static readonly Regex PhoneRx = new(@"^1[3-9]\d{9}$");
    public static readonly Regex UrlRx = new(@"https?://[A-Za-z0-9\-._~:/?#\[\]@!$&'()*+,;=%]+", RegexOptions.IgnoreCase);
    public static readonly Regex IdRx = new(@"^[A-Za-z0-9_-]+$");
    static readonly FileExtensionContentTypeProvider Types = new();
    static readonly ConcurrentDictionary<string, (long Length, DateTime Time, string Hash)> ShaCache = new();

    public static IResult Err(int status, string code, string error) =>
        Results.Json(new { success = false, error, code }, statusCode: status);

    public static IResult TokenInvalid() => Err(401, "TOKEN_INVALID", "登录已失效，请重新登录");

    public static IResult? StatusError(Account a) => a.Status switch
    {
        "disabled" or "frozen" => Err(403, "ACCOUNT_DISABLED", "该账号已停用，请联系客服"),
        "banned" => Err(403, "ACCOUNT_BANNED", "该账号已被封禁"),
        _ => null
    };

    public static async Task<JsonElement> Body(HttpRequest req)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return default; }
    }

    // A body value as text, whatever its JSON kind (the client sends ids as numbers).
    public static string? S(JsonElement b, string key) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(key, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null
            }
            : null;

    public static int? I(JsonElement b, string key) => int.TryParse(S(b, key), out var i) ? i : null;
    public static string T(string? s) => (s ?? "").Trim();

    public static string? Bearer(HttpRequest req)
    {
        var h = req.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
    }

    public static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    public static string PlanName(string plan) => plan switch
    {
        "vip" => "VIP 会员", "svip" => "SVIP 会员", "video_day_small" => "视频日卡（小）", "video_day" => "视频日卡", _ => plan
    };

    // A configured image path as an absolute URL of this server: a bare name lies under /uploads/.
    public static string Abs(HttpRequest req, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return path;
        return $"{req.Scheme}://{req.Host}{(path.StartsWith('/') ? path : "/uploads/" + path)}";
    }

    public static Version? ParseVersion(string? v)
    {
        if (!Version.TryParse(T(v).TrimStart('v', 'V'), out var r)) return null;
        return new Version(r.Major, r.Minor, Math.Max(r.Build, 0), Math.Max(r.Revision, 0));
    }

    public static bool IsPlainName(string? name) =>
        !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(['/', '\\', '\0']) < 0;

    public static string ContentType(string path) => Types.TryGetContentType(path, out var t) ? t : "application/octet-stream";

    public static IResult SendFile(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        return IsPlainName(name) && File.Exists(path)
            ? Results.File(path, ContentType(path), enableRangeProcessing: true)
            : Err(404, "NOT_FOUND", "文件不存在");
    }

    // Visible sub-folders and files, by name.
    public static IEnumerable<string> Dirs(string dir) =>
        Directory.EnumerateDirectories(dir).Where(d => !Path.GetFileName(d).StartsWith('.')).Order(StringComparer.Ordinal);

    public static string? FirstFile(string dir) =>
        Directory.EnumerateFiles(dir).Where(f => !Path.GetFileName(f).StartsWith('.')).Order(StringComparer.Ordinal).FirstOrDefault();

    // An existing visible sub-folder named exactly `name` (no paths, no traversal).
    public static string? Child(string? dir, string name) =>
        dir != null && IsPlainName(name) && !name.StartsWith('.') && Directory.Exists(Path.Combine(dir, name)) ? Path.Combine(dir, name) : null;

    public static string Sha256(FileInfo f)
    {
        if (ShaCache.TryGetValue(f.FullName, out var c) && c.Length == f.Length && c.Time == f.LastWriteTimeUtc) return c.Hash;
        using var s = f.OpenRead();
        var hash = Convert.ToHexStringLower(SHA256.HashData(s));
        ShaCache[f.FullName] = (f.Length, f.LastWriteTimeUtc, hash);
        return hash;
    }

    // Duration of a RIFF/WAVE file from its header: data chunk size / byte rate.
    public static int WavSeconds(string path)
    {
        try
        {
            using var s = File.OpenRead(path);
            var head = new byte[12];
            if (s.Read(head) != 12 || Encoding.ASCII.GetString(head, 0, 4) != "RIFF" || Encoding.ASCII.GetString(head, 8, 4) != "WAVE") return 0;
            uint byteRate = 0;
            var chunk = new byte[8];
            while (s.Read(chunk) == 8)
            {
                var id = Encoding.ASCII.GetString(chunk, 0, 4);
                long size = BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(4));
                if (id == "fmt " && size >= 16)
                {
                    var fmt = new byte[16];
                    if (s.Read(fmt) != 16) return 0;
                    byteRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(8));
                    s.Position += size - 16 + (size & 1);
                }
                else if (id == "data")
                {
                    var left = s.Length - s.Position;
                    if (size > left) size = left;   // streamed files write 0xFFFFFFFF or 0 here
                    if (size == 0) size = left;
                    return byteRate == 0 ? 0 : (int)Math.Round(size / (double)byteRate);
                }
                else s.Position += size + (size & 1);
            }
        }
        catch (IOException) { }
        return 0;
    }

    // Duration of an MP4/MOV file from moov/mvhd (timescale and duration).
    public static int Mp4Seconds(string path)
    {
        try
        {
            using var s = File.OpenRead(path);
            return (int)Math.Round(Mvhd(s, 0, s.Length) ?? 0);
        }
        catch (IOException) { return 0; }
    }

    static double? Mvhd(Stream s, long start, long end)
    {
        var h = new byte[16];
        for (var pos = start; pos + 8 <= end;)
        {
            s.Position = pos;
            if (s.Read(h, 0, 8) != 8) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(h);
            var type = Encoding.ASCII.GetString(h, 4, 4);
            var header = 8;
            if (size == 1)
            {
                if (s.Read(h, 8, 8) != 8) return null;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8));
                header = 16;
            }
            else if (size == 0) size = end - pos;
            if (size < header || pos + size > end) return null;
            if (type == "moov") return Mvhd(s, pos + header, pos + size);
            if (type == "mvhd")
            {
                var body = new byte[32];
                var n = s.Read(body);
                if (n < 20) return null;
                var v1 = body[0] == 1;
                if (v1 && n < 32) return null;
                var timescale = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(v1 ? 20 : 12));
                var duration = v1 ? BinaryPrimitives.ReadUInt64BigEndian(body.AsSpan(24)) : BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(16));
                return timescale == 0 ? null : duration / (double)timescale;
            }
            pos += size;
        }
        return null;
    }
}
