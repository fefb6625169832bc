using System;
using System.Collections.Generic;
using System.IO;

namespace EllaRa.Core.LocalHost;

/// <summary>
/// The local client's workspace safety net: which paths under home hold credentials
/// or private app profiles, and which directories a crawl skips.
/// </summary>
/// <remarks>
/// Matching is case-insensitive on every host except Linux, through the one
/// <see cref="PathCanonicalizer"/> comparison.
/// </remarks>
public static class SensitivePaths
{
    /// <summary>Anything under <c>~</c> inside one of these roots is private:
    /// <c>AppData</c> holds browser, mail client and messenger profiles, and
    /// <c>.config</c>, <c>Library</c> are their Linux and macOS shapes, next to the
    /// credential stores.</summary>
    public static readonly IReadOnlyList<string> HomeRoots =
    [
        "AppData", ".ssh", ".gnupg", ".aws", ".kube", ".azure", ".docker", ".config", "Library",
    ];

    /// <summary>
    /// Uses the wider HomeRoots list. Unlike IsSensitiveForDirectAccess, no scratch exemption
    /// applies here.
    /// </summary>
    public static bool IsSearchDenied(string path, HomePathResolver resolver)
        => IsUnderSensitiveRoot(path, resolver);

    /// <summary>Credential material the reader may not return: files named as secret
    /// material anywhere, and everything under a credential root except public keys and
    /// the read-only SSH configuration. The app's own scratch space is never denied.</summary>
    public static bool IsReadDenied(string path, HomePathResolver resolver)
    {
        // The scratch check comes first, so a file in the app's temp space is readable even when
        // named like credentials.json.
        if (string.IsNullOrWhiteSpace(path) || IsClientScratch(path))
            return false;

        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception) { return false; }
        var name = Path.GetFileName(full);
        var comparison = PathCanonicalizer.Default.Comparison;
        // Public halves of key pairs are not secret material.
        if (name.EndsWith(".pub", comparison))
            return false;
        if (IsCredentialFileName(name))
            return true;
        // The exemption is by file name only, so «config» or «known_hosts» passes under any
        // credential root, not only .ssh.
        return IsUnderCredentialRoot(full, resolver) && !SshReadableNames.Contains(name);
    }

    /// <summary>A single file that is secret material by name, wherever it lives: key
    /// files and keystores by extension, known secret-store names, and private SSH keys
    /// (<c>id_*</c> without <c>.pub</c>).</summary>
    public static bool IsCredentialFileName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        var comparison = PathCanonicalizer.Default.Comparison;
        if (name.EndsWith(".pub", comparison))
            return false;
        return CredentialFileNames.Contains(name)
            || KeyFileExtensions.Contains(Path.GetExtension(name))
            || name.StartsWith("id_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>App-owned scratch space rather than user data: the app's temp roots and,
    /// outside tests, its clipboard folder. Matching is by the path, not the name.</summary>
    public static bool IsClientScratch(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception) { return false; }

        foreach (var root in ScratchRoots())
            if (IsInsideOrEqual(full, root))
                return true;

        // Under the test profile only the temp roots count; the clipboard match below is skipped.
        if (EllaRa.Core.Storage.AppPaths.Profile.IsTest)
            return false;

        // Separators are unified so one pattern covers Windows and Unix spellings. The substring
        // test accepts an EllaRa/Clipboard folder at any depth.
        var normalized = full.Replace('\\', '/');
        var comparison = PathCanonicalizer.Default.Comparison;
        return normalized.Contains("/EllaRa/Clipboard/", comparison)
            || normalized.EndsWith("/EllaRa/Clipboard", comparison);
    }

    /// <summary>Located material the direct-file-access posture must not disclose: the
    /// private home roots, minus the app's scratch space.</summary>
    public static bool IsSensitiveForDirectAccess(string path, HomePathResolver resolver)
        => !IsClientScratch(path) && IsUnderSensitiveRoot(path, resolver);

    /// <summary>A path is located material when it lies inside one of the private roots
    /// under home, independent of the file name.</summary>
    public static bool IsCredentialLocation(string path, HomePathResolver resolver)
        => IsSensitiveForDirectAccess(path, resolver);

    private static IEnumerable<string> ScratchRoots()
    {
        // Two roots because the process temp path and LocalApplicationData\Temp can differ. The
        // second is skipped when the special folder is unavailable.
        yield return Path.GetFullPath(EllaRa.Core.Storage.AppPaths.Profile.TempRoot(Path.GetTempPath(), "EllaRa"));
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(localAppData))
            yield return Path.GetFullPath(
                EllaRa.Core.Storage.AppPaths.Profile.TempRoot(Path.Combine(localAppData, "Temp"), "EllaRa"));
    }

    /// <summary>
    /// Always case-insensitive, on Linux too, unlike the home-root checks, which follow the host
    /// comparison.
    /// </summary>
    public static bool ShouldSkipDirectory(string name)
        => SkipDirectoryNames.Contains(name);

    /// <summary>Directory names pruned while crawling (glob/grep/sweep/detect). Matching
    /// is by the exact segment, never by substring.</summary>
    public static readonly IReadOnlySet<string> SkipDirectoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Version-control metadata and the private home roots.
        ".git", ".svn", ".hg", ".bzr", ".jj", "appdata", "library",
        ".ssh", ".gnupg", ".aws", ".kube", ".azure", ".docker",
        // Build output and package caches.
        "node_modules", "obj",
        // Cache and store directories.
        "caches", ".cache", ".npm",
        // Language toolchain state.
        ".cargo", ".rustup", ".nuget",
        // App-owned state.
        ".ellara",
        // Windows OS state folders.
        "$recycle.bin", "system volume information", "onedrivetemp",
    };

    /// <summary>Home children that are walked only shallowly.</summary>
    public static readonly IReadOnlyList<string> HomeShallowChildren =
    [
        "Desktop", "Documents", "Downloads", "Projects",
    ];

    /// <summary>Credential-bearing roots under home.</summary>
    public static readonly IReadOnlyList<string> CredentialRoots = [".ssh", ".gnupg", ".aws", ".kube", ".azure", ".docker"];

    /// <summary>OpenSSH's own read-only state under .ssh: client configuration, known
    /// hosts and authorized keys. None of them is a private key.</summary>
    public static readonly IReadOnlySet<string> SshReadableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "config", "known_hosts", "known_hosts.old", "authorized_keys", "authorized_keys2",
    };

    /// <summary>The file types secret material actually takes: key files, keystores,
    /// password databases.</summary>
    public static readonly IReadOnlySet<string> KeyFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".pem", ".key", ".ppk", ".pfx", ".p12", ".p8", ".jks", ".keystore", ".kdbx",
    };

    /// <summary>Certain secret-store NAMES.</summary>
    public static readonly IReadOnlySet<string> CredentialFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "id_rsa", "id_dsa", "id_ecdsa", "id_ed25519", "id_ecdsa_sk", "id_ed25519_sk", "identity",
        "secring.gpg", "private-keys-v1.d",
        ".netrc", "_netrc", ".pgpass", ".git-credentials", "credentials", "credentials.json",
        "login data", "login data for account", "cookies", "web data", "key3.db", "key4.db",
        "logins.json", "signons.sqlite",
    };

    private static bool IsUnderCredentialRoot(string path, HomePathResolver resolver)
    {
        foreach (var relative in CredentialRoots)
            if (IsInsideOrEqual(path, Path.Combine(resolver.Home, relative)))
                return true;
        return false;
    }

    private static bool IsUnderSensitiveRoot(string path, HomePathResolver resolver)
    {
        foreach (var relative in HomeRoots)
        {
            // Built on each call from resolver.Home, so a change of home is seen without caching.
            var root = Path.Combine(resolver.Home, relative);
            if (IsInsideOrEqual(path, root))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Neither argument is normalized here. A path spelled with other separators, through a link,
    /// or by short name does not match a root spelled differently.
    /// </summary>
    private static bool IsInsideOrEqual(string path, string root)
    {
        var comparison = PathCanonicalizer.Default.Comparison;
        if (string.Equals(path, root, comparison))
            return true;

        // Appending the separator before StartsWith keeps a sibling such as «.sshx» from matching
        // the root «.ssh».
        var prefix = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, comparison);
    }
}
