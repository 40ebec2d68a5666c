// Stand-in of Unity's IMeshModifier (UI): changes a graphic's mesh after it is populated.
namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }
}
