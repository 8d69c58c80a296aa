namespace Drasatia.Data;

/// <summary>Art eines JSON-Werts.</summary>
public enum JsonKind { Null, Bool, Number, String, Array, Object }
