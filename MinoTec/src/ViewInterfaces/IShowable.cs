/*
 * Lets code display a view through its single Show method.
 */
namespace MinoTec.ViewInterfaces
{
    public interface IShowable
    {
        void Show();
    }
}
