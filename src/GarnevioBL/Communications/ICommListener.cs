/*
 * Callback that receives string notifications from a communication channel.
 */
namespace GarnevioBL.Communications
{
    public interface ICommListener
    {
        void notifica(string data);
    }
}
