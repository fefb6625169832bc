/*
 * Maps raw delivery-state text onto four known tokens, so casing and surrounding whitespace never
 * change what the predicates return.
 */
namespace EllaRa.Core.Protocol;

/// <summary>
/// Wire delivery-state tokens for Gateway chat rows (snake_case).
/// </summary>
public static class MessageDeliveryStates
{
    public const string Pending = "pending";
    public const string Failed = "failed";
    public const string Aborted = "aborted";
    public const string Error = "error";

    public static string? Normalize(string? raw)
    {
        var normalized = raw?.Trim().ToLowerInvariant();
        // Anything else becomes null: " FAILED " gives "failed", "streaming" gives null.
        return normalized is Pending or Failed or Aborted or Error ? normalized : null;
    }

    public static bool IsFailedTerminal(string? state)
    {
        var normalized = Normalize(state);
        // Pending is the only known token not treated as a failed terminal state.
        return normalized is Failed or Aborted or Error;
    }

    public static bool IsPending(string? state) => Normalize(state) == Pending;
}
