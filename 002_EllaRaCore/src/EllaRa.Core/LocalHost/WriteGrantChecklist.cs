namespace EllaRa.Core.LocalHost;

/// <summary>Check state of one checklist node.</summary>
public enum WriteGrantCheck { Unchecked, Partial, Checked }
