namespace MelveLin;

/// <summary>
/// What the NPC Settings section shows: the host edits its own setting (CanEdit); a client shows
/// the host's published value once it is Known. Built by BedRuntime.GetNpcSettingsUi, or by the
/// menu itself from local state when no provider is set.
/// </summary>
internal sealed class NpcSettingsUi
{
    internal bool CanEdit, Known, Enabled;
}
