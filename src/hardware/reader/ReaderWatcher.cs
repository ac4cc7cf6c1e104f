/*
 * Callbacks receiving either read data or an error message.
 */
namespace lorverel.hardware.reader
{

    public interface ReaderWatcher
    {

        void OnReadSuc(string data);

        void OnReadFail(string errMsg);

    }
}
