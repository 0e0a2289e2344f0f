/*
 * Reports whether the active scene's settings mark it as an interior. It reads the settings
 * manager's private static instance by reflection and keeps it until InvalidateCache clears it.
 */
using System.Reflection;
using Wish;

namespace MelveLin;

// House and ship gameplay share scenes. Scene definitions are the authority; map sprites are not.
internal static class InteriorContext
{
    private static SceneSettingsManager _manager;
    private static readonly FieldInfo InstanceField = typeof(SceneSettingsManager).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);

    internal static void InvalidateCache() => _manager = null;

    internal static bool IsInside
    {
        get
        {
            // A failed fetch leaves the field null, so the lookup is retried on every read until
            // an instance exists.
            if (_manager == null && InstanceField != null)
                _manager = InstanceField.GetValue(null) as SceneSettingsManager;
            return _manager != null && _manager.sceneDictionary != null
                && _manager.sceneDictionary.TryGetValue(ScenePortalManager.ActiveSceneIndex, out SceneSettings settings)
                && settings != null && settings.interior;
        }
    }
}
