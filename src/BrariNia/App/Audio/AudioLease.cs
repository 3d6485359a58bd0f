namespace App.Audio;

/// <summary>服务端签发的音频授权租约：绑定设备、客户端密钥与产品，按 Unix 秒过期。</summary>
internal sealed record AudioLease(
    string Payload,
    string Signature,
    long ExpiresAt,
    string ClientKeyId,
    string DeviceId,
    string ClientVersion,
    string Product);
