/*
 * Enumerations for the SIP transport choice and for the incoming-call restriction and auto-answer
 * modes.
 */
namespace MinoTec.util.AppSettingsEnums
{
    public enum TransportClassEnum
    {
        Udp,
        Tcp,
        Tls,
        Recomended
    }

    public enum RestrictIncomingEnum
    {
        No,
        AllCalls
    }

    public enum AutoAnswerEnum
    {
        No,
        AllCalls
    }
}
