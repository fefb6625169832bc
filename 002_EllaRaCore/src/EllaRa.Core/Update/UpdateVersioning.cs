using System.Text.Json;

namespace EllaRa.Core.Update;

/// <summary>
/// Scheduled or user-initiated update check.
/// </summary>
public enum UpdateCheckTrigger
{
    /// <summary>
    /// Members take 0, 1, 2 in declaration order. Add new ones at the end so any stored numeric
    /// values keep their meaning.
    /// </summary>
    Scheduled,
    CatchUp,
    User,
}

/// <summary>
/// Verification result for downloaded update bytes (signature, SHA-256 and
/// Length over the exact served bytes).
/// </summary>
public enum UpdateVerifyResult
{
    /// <summary>Signature, SHA-256, and Length all match.</summary>
    Ok,

    /// <summary>Served copy longer or shorter than the signed Length.</summary>
    LengthMismatch,

    /// <summary>Exact served bytes do not match the signed SHA-256.</summary>
    HashMismatch,

    /// <summary>Signature missing or invalid.</summary>
    BadSignature,

    /// <summary>Feed item missing or contradictory signed enclosure fields.</summary>
    MalformedFeed,
}
