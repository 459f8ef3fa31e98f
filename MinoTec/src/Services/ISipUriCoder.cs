/*
 * Declares conversion of a number and server into a SIP URI string, splitting such URIs back
 * apart, and handling of PBX numbers.
 */
using System;

namespace MinoTec.Services
{
    public interface ISipUriCoder
    {
        string EncodeSipUri(string number, string server);
        string GetNumberFromSipUri(string sipUri);
        string GetServerFromSipUri(string sipUri);
        string GetUriWithoutBraces(string sipUri);

        Tuple<String, String> DecodeSipUri(string sipUri);

        bool IsNumberPBXType(string number);
        string GetInnerNumberFromPbx(string pbxNumber);
    }
}
