/*
 * Immutable record pairing a relay id and run phase with text.
 */
namespace EllaRa.Core.Chat;

/// <summary>
/// Text defaults to empty; equality compares all three values.
/// </summary>
public sealed record RelayRunObservation(
    string RelayId,
    RelayRunPhase Phase,
    string Text = "");
