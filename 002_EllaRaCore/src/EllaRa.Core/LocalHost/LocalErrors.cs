/*
 * Turns local tool failures and permission postures into the stable strings sent over the wire. A
 * failure is thrown as an exception carrying a code, and its wire string is read from that code.
 * Permissions convert both ways, and any unrecognised value or text falls back to workspace-write.
 * The two types share no state.
 */
using EllaRa.Core.Protocol;
using System;
using System.Text.Json.Nodes;

namespace EllaRa.Core.LocalHost;

/// <summary>
/// Typed local failure carrying one of the stable wire codes the tools report.
/// </summary>
public sealed class LocalOpException : Exception
{
    /// <summary>
    /// The message becomes the base exception's Message, and the code is fixed once constructed.
    /// </summary>
    public LocalOpException(LocalOpCode code, string message) : base(message) => Code = code;

    public LocalOpCode Code { get; }

    /// <summary>Stable wire code for <see cref="Code"/>; an unknown code reads as unsupported.</summary>
    public string Wire => Code switch
    {
        LocalOpCode.Denied => "denied",
        LocalOpCode.NotFound => "not_found",
        LocalOpCode.TooLarge => "too_large",
        LocalOpCode.Unsupported => "unsupported",
        LocalOpCode.NotText => "not_text",
        LocalOpCode.Stale => "stale",
        LocalOpCode.NotObserved => "not_observed",
        LocalOpCode.AmbiguousEdit => "ambiguous_edit",
        LocalOpCode.EditNotFound => "edit_not_found",
        LocalOpCode.WrongDevice => "wrong_device",
        LocalOpCode.HttpFailed => "http_failed",
        _ => "unsupported",
    };

    /// <summary>
    /// Each factory only builds the exception with its matching code, and the caller throws it.
    /// </summary>
    public static LocalOpException Denied(string message) => new(LocalOpCode.Denied, message);
    public static LocalOpException NotFound(string message) => new(LocalOpCode.NotFound, message);
    public static LocalOpException TooLarge(string message) => new(LocalOpCode.TooLarge, message);
    public static LocalOpException Unsupported(string message) => new(LocalOpCode.Unsupported, message);
    public static LocalOpException NotText(string message) => new(LocalOpCode.NotText, message);
    public static LocalOpException Stale(string message) => new(LocalOpCode.Stale, message);
    public static LocalOpException NotObserved(string message) => new(LocalOpCode.NotObserved, message);
    public static LocalOpException AmbiguousEdit(string message) => new(LocalOpCode.AmbiguousEdit, message);
    public static LocalOpException EditNotFound(string message) => new(LocalOpCode.EditNotFound, message);
    public static LocalOpException WrongDevice(string message) => new(LocalOpCode.WrongDevice, message);
    public static LocalOpException HttpFailed(string message) => new(LocalOpCode.HttpFailed, message);
}

public static class LocalPermissions
{
    /// <summary>
    /// Only ReadOnly and DangerFullAccess have their own spelling, so any other value, including an
    /// undefined cast, reads as "workspace-write".
    /// </summary>
    public static string Wire(this LocalPermission permission) => permission switch
    {
        LocalPermission.ReadOnly => "read-only",
        LocalPermission.DangerFullAccess => "danger-full-access",
        _ => "workspace-write",
    };

    /// <summary>
    /// Input is trimmed and lower-cased first, so " Read-Only " parses as ReadOnly, while null,
    /// blank or unknown text yields WorkspaceWrite; Parse(Wire(p)) returns p for all three named
    /// values.
    /// </summary>
    public static LocalPermission Parse(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "read-only" => LocalPermission.ReadOnly,
        "danger-full-access" => LocalPermission.DangerFullAccess,
        _ => LocalPermission.WorkspaceWrite,
    };
}
