// Stand-in of RecyclableScrollRect's ICell: the marker interface of a list cell.
namespace PolyAndCode.UI
{
    public interface ICell
    {
    }
}
