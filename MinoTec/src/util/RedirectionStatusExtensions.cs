namespace MinoTec.util
{
    /// <summary>
    /// The web API names a forwarding state by its lower-case name: "off", "full" or "condition".
    /// </summary>
    public static class RedirectionStatusExtensions
    {
        public static string GetNameAsParameter(this RedirectionStatus status)
        {
            return status.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Case-insensitive. Any other text, null included, gives Off.
        /// </summary>
        public static RedirectionStatus ToRedirectionStatus(this string name)
        {
            switch (name?.ToLowerInvariant())
            {
                case "full":
                    return RedirectionStatus.Full;
                case "condition":
                    return RedirectionStatus.Condition;
                default:
                    return RedirectionStatus.Off;
            }
        }
    }
}
