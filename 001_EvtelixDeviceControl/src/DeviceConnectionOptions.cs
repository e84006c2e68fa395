/*
 * Holds the three connection settings and checks them: Validate throws ArgumentException when the
 * device ID or token is empty or whitespace, or when the server URL is not an absolute http or
 * https address.
 */
using System;

namespace Evtelix.DeviceControl;

public sealed class DeviceConnectionOptions
{
    public string DeviceId { get; set; } = "";
    public string ServerUrl { get; set; } = "";
    public string DeviceToken { get; set; } = "";

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(DeviceId)) throw new ArgumentException("设备编号不能为空。");
        if (string.IsNullOrWhiteSpace(DeviceToken)) throw new ArgumentException("设备令牌不能为空。");
        // Only absolute http and https addresses; the hub path is appended by the client.
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("服务器地址必须是绝对的 http 或 https 地址。");
    }
}
