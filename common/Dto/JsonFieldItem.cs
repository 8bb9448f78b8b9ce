namespace Torritix.Pla.P1.Common.Dto
{
    /// <summary>
    /// One field of a flat JSON message.
    /// </summary>
    public class JsonFieldItem
    {
        public string Name { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// True when Value is itself JSON text (a nested object) and is written as such.
        /// </summary>
        internal bool IsJson { get; set; }
    }
}
