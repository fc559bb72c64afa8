/*
 * Derives every outbound web link from one base address held in settings and resolves the page
 * names against it with Uri. The same normalizer screens both the configured addresses and any
 * address before it is handed to the shell.
 */
using System;

/// <summary>
/// Builds the official site links and falls back to the default site address
/// when a configured address is not a valid http(s) URL.
/// </summary>
public static class SiteLinks
{
    public const string Version = "1.8.0";
    public const string OfficialSiteUrl = "https://shutdown-scheduler.example/";
    public const string GuidesPath = "guides/";
    public const string DownloadPage = "download.html";
    public const string ChangelogPage = "changelog.html";
    public const string SupportAnchor = "about.html#support";
    public const string PrivacyPage = "privacy.html";
    public const string SupportEmail = "support@shutdown-scheduler.example";

    /// <summary>
    /// Fails on null or blank input, more than 512 characters after trimming, any space or double
    /// quote, a relative URI, a scheme other than http or https, an empty host, or embedded user
    /// info. On failure, accepted is left as an empty string.
    /// </summary>
    public static bool TryNormalizeHttpUrl(string rawUrl, bool asBaseUrl, out string accepted)
    {
        accepted = string.Empty;
        if (string.IsNullOrWhiteSpace(rawUrl)) return false;

        string trimmed = rawUrl.Trim();
        if (trimmed.Length > 512) return false;
        if (trimmed.IndexOf(' ') >= 0 || trimmed.IndexOf('"') >= 0) return false;

        Uri uri;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out uri)) return false;

        bool webScheme = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
        if (!webScheme || string.IsNullOrWhiteSpace(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
            return false;

        string normalized = uri.AbsoluteUri;
        if (asBaseUrl && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) && !normalized.EndsWith("/", StringComparison.Ordinal))
        {
            normalized += "/";
        }
        accepted = normalized;
        return true;
    }

    public static string GetOfficialSiteBase(AppSettings cfg)
    {
        string raw = cfg != null ? cfg.OfficialSiteBaseUrl : null;
        string accepted;
        return TryNormalizeHttpUrl(raw, true, out accepted) ? accepted : OfficialSiteUrl;
    }

    public static string GetGuidesUrl(AppSettings cfg)
    {
        return BuildChild(GetOfficialSiteBase(cfg), GuidesPath);
    }

    public static string GetDownloadUrl(AppSettings cfg)
    {
        return BuildChild(GetOfficialSiteBase(cfg), DownloadPage);
    }

    public static string GetChangelogUrl(AppSettings cfg)
    {
        return BuildChild(GetOfficialSiteBase(cfg), ChangelogPage);
    }

    public static string GetSupportUrl(AppSettings cfg)
    {
        string raw = cfg != null ? cfg.CustomSupportUrl : null;
        string accepted;
        // A valid custom support address is used exactly as given, with no slash added, and takes
        // precedence over the site base.
        if (TryNormalizeHttpUrl(raw, false, out accepted)) return accepted;
        return BuildChild(GetOfficialSiteBase(cfg), SupportAnchor);
    }

    private static string BuildChild(string baseUrl, string relative)
    {
        Uri baseUri;
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri))
        {
            Uri child;
            if (Uri.TryCreate(baseUri, relative ?? String.Empty, out child))
                return child.AbsoluteUri;
        }
        // Reached only if the base or the combined address fails to parse. The result is then the
        // root site address, not the requested page.
        return OfficialSiteUrl;
    }

    public static bool OpenWebUrl(string rawUrl, out string error)
    {
        error = String.Empty;
        string safe;
        if (!TryNormalizeHttpUrl(rawUrl, false, out safe))
        {
            error = "유효한 웹 주소(https://) 형식이 아니어서 열기를 중단했습니다.";
            return false;
        }
        try
        {
            // UseShellExecute hands the address to the system's default handler. The using block
            // disposes of the returned Process object, which may be null.
            using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(safe) { UseShellExecute = true })) { }
            return true;
        }
        catch (Exception ex)
        {
            // Launch failures are reported through error and the false return value instead of
            // being thrown.
            error = ex.Message;
            return false;
        }
    }
}
