/*
 * Pairs a DeviceProfile with its last-saved time, stored as a string.
 */
namespace Torritix.Pla.P1.MessageClient
{
    public class Profile
    {
        public string lastSavedDateTime;
        public DeviceProfile Device;
    }

}
