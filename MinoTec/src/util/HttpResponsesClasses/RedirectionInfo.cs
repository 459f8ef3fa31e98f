/*
 * Number and state of call redirection, mapped from the server's info.
 */
namespace MinoTec.util.HttpResponsesClasses
{
    public class RedirectionInfo
    {
        public string Number { get; set; }

        public string State { get; set; }
    }
}
