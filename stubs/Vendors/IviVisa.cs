// Stand-in for the IVI VISA library (Ivi.Visa): the session and serial-port types the settings name. No VISA
// session is opened here: real interfaces need the instrument, which is not connected.
namespace Ivi.Visa
{
    public enum SerialParity
    {
        None,
        Odd,
        Even,
        Mark,
        Space,
    }

    public enum SerialFlowControlModes
    {
        None,
        XOnXOff,
        RtsCts,
        DtrDsr,
    }

    public interface IMessageBasedSession
    {
        int TimeoutMilliseconds { get; set; }

        bool TerminationCharacterEnabled { get; set; }
    }
}
