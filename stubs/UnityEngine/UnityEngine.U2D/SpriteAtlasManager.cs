// Stand-in of Unity's SpriteAtlasManager (U2D): the late-binding events; with no packed sprites nothing requests an atlas.
using System;

namespace UnityEngine.U2D
{
    public static class SpriteAtlasManager
    {
        public static event Action<string, Action<SpriteAtlas>> atlasRequested;
    }
}
