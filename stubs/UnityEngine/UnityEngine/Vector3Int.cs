// Stand-in of Unity's Vector3Int: three ints (UniTask 2.2.5 names the type; the game's code does not use it).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Vector3Int
    {
        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z)
        {
            this.x = x; this.y = y; this.z = z;
        }
    }
}
