namespace Drasatia.Client.Net
{
    /// <summary>Which half of the two-player link this process is.</summary>
    public enum CoopRole { None, Host, Client }
}
