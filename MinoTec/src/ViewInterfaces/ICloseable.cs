/*
 * Lets code close a view through its single Close method.
 */
namespace MinoTec.ViewInterfaces
{
    public interface ICloseable
    {
        void Close();
    }
}
