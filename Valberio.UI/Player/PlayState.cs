namespace Valberio.UI.Player
{
    /// <summary>
    /// The player's state as PlayerControl shows it.
    /// </summary>
    public enum PlayState
    {
        Playing,
        Paused,
        Terminated
    }
}
