using System;

namespace VeldaLia.Services;

/// <summary>
/// Something a launch asks the app to do. A second launch forwards it to the running copy as its
/// value plus one, so the numbering is shared by both copies.
/// </summary>
public enum AppLink
{
    Connect,
    Disconnect,
    Settings
}

public static class AppLinks
{
    private const string Scheme = "veldalia://";

    /// <summary>
    /// The first argument naming a link, as "veldalia://connect" or "--connect" (any case); null
    /// when none does.
    /// </summary>
    public static AppLink? FromArgs(string[]? args)
    {
        foreach (var arg in args ?? Array.Empty<string>())
        {
            var name = arg.Trim();
            if (name.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) name = name[Scheme.Length..].TrimEnd('/');
            else if (name.StartsWith("--", StringComparison.Ordinal)) name = name[2..];
            else continue;
            if (name.Length > 0 && char.IsLetter(name[0]) &&
                Enum.TryParse<AppLink>(name, ignoreCase: true, out var link) && Enum.IsDefined(link))
                return link;
        }
        return null;
    }
}
