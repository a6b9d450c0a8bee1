using System.Text.RegularExpressions;

namespace Xpdf.App.Diagnostics;

/// <summary>
/// Keeps the user's files and name out of log lines.
/// </summary>
public static class XpdfLogRedaction
{
    /// <summary>
    /// A quoted path may hold spaces, so it runs to its closing quote. An unquoted one ends at the
    /// first space. Drive-letter paths (C:\ or C:/) and UNC paths (\\server\share) are matched.
    /// </summary>
    private static readonly Regex AbsolutePath = new(
        @"(?<quote>['""])(?:[A-Za-z]:[\\/]|\\\\)[^'""]*\k<quote>|(?:\b[A-Za-z]:[\\/]|\\\\)[^\s'""]*",
        RegexOptions.CultureInvariant);

    public static string? Sanitize(string? text)
    {
        if (text is null) return null;
        // An unquoted match leaves the quote group empty.
        string result = AbsolutePath.Replace(text, "${quote}<path>${quote}");
        string userName = Environment.UserName;
        if (string.IsNullOrWhiteSpace(userName)) return result;
        return Regex.Replace(result, $@"\b{Regex.Escape(userName)}\b", "<user>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
