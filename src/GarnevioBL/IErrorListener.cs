/*
 * Error severity levels, and a callback that receives an error's sender, severity, message and
 * user flag.
 */
namespace GarnevioBL
{
    public enum EnumError { Info, Normal, Critical }

    public interface IErrorListener
    {
        void notifyError(object sender, EnumError type, string strError, bool toUser);
    }
    
}
