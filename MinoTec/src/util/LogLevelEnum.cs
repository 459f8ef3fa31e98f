namespace MinoTec.util
{
    /// <summary>
    /// Levels for Endpoint.utilLogWrite on the SIP stack's scale (pjlib: 1 error, 2 warning,
    /// 3 info, 4 debug, 5 trace). Debug is 5, the level the code's own detail lines are written
    /// with, and within the console level 5 of the endpoint config.
    /// </summary>
    public enum LogLevelEnum
    {
        Error = 1,
        Debug = 5
    }
}
