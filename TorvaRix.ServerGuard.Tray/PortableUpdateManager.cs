/*
 * Checks a central server for a newer portable release and launches the updater to install it.
 * CheckAsync takes the install directory to be the parent of the running app's folder and requires
 * the portable launcher there. It reads the API base URL from appsettings.json and fetches the
 * release JSON. It returns versions, the download URL and signing data only if the download URL is
 * HTTPS. Start takes that result, copies the bundled updater to a uniquely named temp file, and
 * runs it with those values and the same install directory.
 */
using System.Diagnostics;
using System.Text.Json;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

internal sealed record PortableUpdateInfo(string CurrentVersion, string LatestVersion, string DownloadUrl, string Sha256, string Signature, string SigningKeyId, bool Available);
internal static class PortableUpdateManager
{
    public static async Task<PortableUpdateInfo> CheckAsync()
    {
        // Trimming the trailing separator makes GetParent step up one folder. For example,
        // "C:\Guard\app\" becomes "C:\Guard\app", whose parent is "C:\Guard"; without the trim the
        // parent would be "C:\Guard\app".
        var current = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var installDir = Directory.GetParent(current)?.FullName ?? throw new InvalidOperationException("포터블 실행 폴더를 확인할 수 없습니다.");
        var launcher = Path.Combine(installDir, "TorvaRix.ServerGuard.Portable.exe");
        if (!File.Exists(launcher)) throw new FileNotFoundException("포터블 실행 파일이 없습니다.", launcher);
        var baseUrl = ReadApiBaseUrl(Path.Combine(current, "appsettings.json"));
        var endpoint = new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), "api/v1/server-guard/release/portable");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var stream = await http.GetStreamAsync(endpoint);
        using var doc = await JsonDocument.ParseAsync(stream);
        var root = doc.RootElement;
        // Each field must be a non-blank string, or the check fails with InvalidDataException
        // before any version comparison.
        var latest = Required(root, "appVersion"); var sha = Required(root, "sha256"); var download = Required(root, "downloadUrl");
        var signature = Required(root, "signature"); var keyId = Required(root, "signingKeyId");
        // An absolute URL is kept as given. A relative one has its leading slash trimmed so it
        // resolves under the base URL path instead of the host root.
        var downloadUrl = Uri.TryCreate(download, UriKind.Absolute, out var u) ? u.ToString() : new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), download.TrimStart('/')).ToString();
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("포터블 업데이트 다운로드 주소는 HTTPS여야 합니다.");
        // A launcher without a product version is compared as "0.0.0". Availability comes from
        // ReleaseVersion.IsNewer.
        var localVersion = FileVersionInfo.GetVersionInfo(launcher).ProductVersion ?? "0.0.0";
        return new(localVersion, latest, downloadUrl, sha, signature, keyId, ReleaseVersion.IsNewer(latest, localVersion));
    }
    public static void Start(PortableUpdateInfo info, bool automatic)
    {
        var current = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var installDir = Directory.GetParent(current)?.FullName ?? throw new InvalidOperationException("포터블 실행 폴더를 확인할 수 없습니다.");
        var installed = Path.Combine(current, "TorvaRix.ServerGuard.Updater.exe");
        if (!File.Exists(installed)) throw new FileNotFoundException("포터블 업데이터가 없습니다. 최신 포터블 ZIP을 한 번 내려받아 주세요.", installed);
        // The updater runs from a fresh temp copy rather than from the app folder it is given as
        // the install directory.
        var temp = Path.Combine(Path.GetTempPath(), $"TorvaRix.ServerGuard.Updater-{Guid.NewGuid():N}.exe");
        File.Copy(installed, temp, true);
        var start = new ProcessStartInfo(temp) { UseShellExecute=true };
        // Manual updates request elevation through the runas verb, which needs UseShellExecute.
        // Automatic runs start without it.
        if (!automatic) start.Verb = "runas";
        foreach(var value in new[]{"--portable","--url",info.DownloadUrl,"--sha256",info.Sha256,"--signature",info.Signature,"--signing-key-id",info.SigningKeyId,"--install-directory",installDir}) start.ArgumentList.Add(value);
        if (automatic) start.ArgumentList.Add("--automatic");
        // A null result means no new process was started, and this is reported as a failure.
        if (Process.Start(start) == null) throw new InvalidOperationException("포터블 업데이터를 시작하지 못했습니다.");
    }

    /// <summary>
    /// A missing settings file throws. A missing or blank ApiBaseUrl falls back to the built-in
    /// address. A configured value must be an absolute HTTPS URL.
    /// </summary>
    private static string ReadApiBaseUrl(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (doc.RootElement.TryGetProperty("CentralManagement", out var central) && central.TryGetProperty("ApiBaseUrl", out var value) && !string.IsNullOrWhiteSpace(value.GetString()))
        {
            var text = value.GetString()!;
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("포터블 중앙 주소는 HTTPS여야 합니다.");
            return text;
        }
        return "https://www.guard-central.example";
    }

    private static string Required(JsonElement root, string name) {
        if (!root.TryGetProperty(name, out var value) || string.IsNullOrWhiteSpace(value.GetString())) throw new InvalidDataException("배포정보에 " + name + " 값이 없습니다.");
        return value.GetString()!;
    }
}
