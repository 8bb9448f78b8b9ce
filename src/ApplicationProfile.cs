namespace Torritix.Pla.P1.MessageClient
{
    using System;

    /// <summary>
    /// Application Profile settings of client application
    /// </summary>
    public class ApplicationProfile
    {
        /// <summary>
        /// MessageClient (Id)
        /// </summary>
        public string ApplicationKey { get; set; }

        /// <summary>
        /// Auto generated unique client Guid.
        /// </summary>
        public Guid DeviceApplicationId { get; set; }

        /// <summary>
        /// Version of the MessageClient.
        /// </summary>
        public string ApplicationVersion { get; set; }
    }
}
