/*
 * Value-type record pairing a uint hash with integer Shape, Color and Expression; equality
 * compares all four.
 */
namespace EllaRa.Core.Ui;

public readonly record struct DouIdentity(uint Hash, int Shape, int Color, int Expression);
