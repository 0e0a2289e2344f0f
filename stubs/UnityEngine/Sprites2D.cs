// Stand-in for the game engine's UnityEngine.U2D and UnityEngine.Tilemaps namespaces (a sprite atlas and the tilemap renderer); not the engine's code.
namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object { }
}

namespace UnityEngine.Tilemaps
{
    public sealed class TilemapRenderer : Renderer
    {
        public TilemapRenderer() { }
    }
}
