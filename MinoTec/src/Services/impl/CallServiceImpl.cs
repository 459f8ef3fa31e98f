namespace MinoTec.Services.impl
{
    using System;

    using MinoTec.PjsuaClasses;
    using MinoTec.util;

    /// <summary>
    /// The call service impl.
    /// </summary>
    public class CallServiceImpl
    {
        /// <summary>
        /// Make call.
        /// </summary>
        /// <param name="call">
        /// The <see cref="SipCall"/>.
        /// </param>
        /// <param name="remoteUri">
        /// The remote uri.
        /// </param>
        /// <param name="callParam">
        /// The <see cref="CallOpParam"/>.
        /// </param>
        public void MakeCall(SipCall call, string remoteUri, CallOpParam callParam)
        {
            try
            {
                call.makeCall(remoteUri, callParam);
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int)LogLevelEnum.Error, "CallServiceImpl", "Exception: "+e.Message);
                throw;
            }
        }
    }
}
