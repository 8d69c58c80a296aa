namespace Drasatia.Data;

/// <summary>Ein Spielstand ist defekt, unlesbar oder passt nicht zu den Spieldaten.</summary>
public sealed class SaveException : Exception
{
    public SaveException(string message) : base(message) { }
    public SaveException(string message, Exception inner) : base(message, inner) { }
}
