/*
 * Declares a record of six strings: Id, Name, Light, Dark, EyeColor and Hex.
 */
using System.Collections.Concurrent;

namespace EllaRa.Core.Ui;

public sealed record GrokColorDef(string Id, string Name, string Light, string Dark,
    string EyeColor, string Hex);
