namespace MelveLin;

/// <summary>
/// The host's online-events policy as the Player Interaction section shows it: Enabled (sync),
/// Birthdays and Weddings. The host edits its own settings (CanEdit); a client shows the host's
/// published bitmask (1 sync, 2 birthdays, 4 weddings) once it is Known. Built by
/// BedRuntime.GetOnlineEventsUi, or by the menu from local state when no provider is set.
/// </summary>
internal sealed class OnlineEventsUi
{
    internal bool CanEdit, Known, Enabled, Birthdays, Weddings;
}
