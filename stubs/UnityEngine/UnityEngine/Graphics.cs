// Stand-in of Unity's Graphics: GPU copies, which do nothing here.
namespace UnityEngine
{
    public class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }
}
