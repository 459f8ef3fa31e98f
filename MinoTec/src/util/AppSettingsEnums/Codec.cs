/*
 * Pairs a codec id with a priority kept between 1 and 255.
 */
namespace MinoTec.util.AppSettingsEnums
{
    public class Codec
    {
        private int _priority;

        public string Id { get; }

        public int Priority
        {
            get { return _priority; }

            // ReSharper disable once UnusedMember.Global
            set
            {
                // Out-of-range values are ignored, so new Codec(id) keeps 0 because the default 0
                // is rejected.
                if (value < 256 && value > 0)
                {
                    _priority = value;
                }
            }
        }

        public Codec(string id, int priority = 0)
        {
            Id = id;
            Priority = priority;
        }
    }
}
