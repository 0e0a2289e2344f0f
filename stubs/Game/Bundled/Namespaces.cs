// Stand-in for namespaces of libraries the game bundles (a console library and the game's UI helpers) that the plug-in only imports; not their code.
namespace QFSW.QC
{
    internal static class QcMarker { }
}

namespace QFSW.QC.Utilities
{
    internal static class QcUtilitiesMarker { }
}

namespace PSS.UI
{
    internal static class PssUiMarker { }
}
