/*
 * Serial-port setting enums whose integer values follow declaration order from zero, so reordering
 * changes any cast or stored number; StopBits and Parity share names with System.IO.Ports types,
 * so files importing both must qualify them.
 */
namespace lorverel.hardware.scale.qh
{
    public enum BaudRate
    {
        B50,
        B75,
        B110,
        B134,
        B150,
        B300,
        B600,
        B1200,
        B1800,
        B2400,
        B4800,
        B7200,
        B9600,
        B19200,
        B38400,
        B57600,
        B115200,
        B23040,
        B460800,
        B921600
    }

    public enum DataBits
    {
        Five,
        Six,
        Seven,
        Eight
    }

    public enum FlushTypes
    {
        In,
        Out,
        Both
    }

    public enum Parity
    {
        None,
        Even,
        Odd,
        Mark,
        Space
    }

    public enum StopBits
    {
        One,
        Two
    }
}
