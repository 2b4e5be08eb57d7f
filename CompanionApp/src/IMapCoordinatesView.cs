/*
 * Shows a single x, y, z position, or an empty state after Clear.
 */
namespace CompanionApp
{
    public interface IMapCoordinatesView : IView
    {
        void Set(float x, float y, float z);
        void Clear();
    }
}
