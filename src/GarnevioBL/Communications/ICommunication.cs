/*
 * Contract for a byte channel that is configured, opened, closed, written and read, with separate
 * lists of string listeners for writes and reads.
 */
namespace GarnevioBL.Communications
{
    public interface ICommunication
    {
        void configureComm();
        bool open();
        bool close();
        bool writeComm(byte[] data);
        byte[] readComm();
        void addWriteListener(ICommListener listener);
        void addReadListener(ICommListener listener);
        void removeAllListeners();
        string getName();
        string getConfiguration();
    }
}
