/*
 * Hidden is true during cutscenes, scene transitions, the birthday cinema, or while the bed
 * runtime suppresses scene interactions; OverlayVisibility only holds a toggleable visibility
 * flag.
 */
using Wish;
namespace MelveLin
{
    internal static class OverlaySceneGate
    { internal static bool Hidden { get { BedRuntime bed = BedRuntime.Instance; return Cutscene.Active || Cutscene.WithinMultipartCutscene || GameManager.SceneTransitioning || BirthdayCinemaNative.Watching || (bed != null && bed.SuppressSceneInteractions); } } }
    internal sealed class OverlayVisibility { internal bool IsVisible { get; private set; } internal OverlayVisibility(bool initiallyVisible) { IsVisible = initiallyVisible; } internal void Toggle() { IsVisible = !IsVisible; } }
}
