/*
 * Contract for writing text or raw bytes to a printer, each returning a bool.
 */
namespace lorverel.hardware.printer.writer
{
    public interface PrinterWriter
    {
        bool Write(string text);

        bool Write(byte[] bytes);
    }

}
