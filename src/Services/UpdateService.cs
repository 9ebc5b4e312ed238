/*
 * Checks for a newer release by downloading a JSON record with tag_name and html_url fields from
 * the configured address. It compares that tag, with any leading v removed, against the running
 * version. Every outcome, including a missing address, an empty reply, an unparsable tag or a
 * network failure, comes back as a display message rather than an exception.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Jalvitec.Core.Models;

namespace Jalvitec.UI.Services;

// Compares the running version with the release record at UpdateCheckUrl.
public sealed class UpdateService(AppSettings settings)
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<string> CheckAsync(Version current)
    {
        if (string.IsNullOrWhiteSpace(settings.UpdateCheckUrl)) return "更新の確認先が設定されていません。";
        try
        {
            var release = await Client.GetFromJsonAsync<Release>(settings.UpdateCheckUrl) ?? throw new InvalidDataException("空の応答です。");
            // Example: tag v2.1.0 parses as 2.1.0, which is newer than a current 2.0.5, so the
            // link is offered. A tag that Version.Parse rejects throws and ends up in the catch
            // below.
            return Version.Parse(release.TagName.TrimStart('v', 'V')) > current
                ? $"新しいバージョン {release.TagName} があります: {release.HtmlUrl}"
                : $"最新バージョンです ({current.ToString(3)})。";
        }
        catch (Exception ex)
        {
            return $"更新を確認できませんでした: {ex.Message}";
        }
    }

    private sealed record Release([property: JsonPropertyName("tag_name")] string TagName, [property: JsonPropertyName("html_url")] string HtmlUrl);
}
