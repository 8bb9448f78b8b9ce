namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Device Profile
    /// </summary>
    public class DeviceProfile
    {
        /// <summary>
        /// Represents Serial Number
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Represents service tag.
        /// </summary>
        public string ServiceTag { get; set; }

        /// <summary>
        /// Represents Manufacturer details
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Represents Computer model
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Represents Operating System profile details. 
        /// </summary>
        public OsProfile OsProfile { get; set; }
    }
}
