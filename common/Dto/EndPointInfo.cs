using System;

namespace Torritix.Pla.P1.Common.Dto
{
    /// <summary>
    /// An event hub endpoint handed out by the endpoint web service.
    /// </summary>
    [Serializable]
    public class EndPointInfo
    {
        public string NamespaceUrl { get; set; }

        public string EventHubName { get; set; }

        public string Publisher { get; set; }

        public string Token { get; set; }

        /// <summary>
        /// The lowest value is the most preferred endpoint.
        /// </summary>
        public int Priority { get; set; }

        public DateTime CreatedUtc { get; set; }

        public DateTime ExpiresUtc { get; set; }

        public bool HasExpired
        {
            get { return DateTime.UtcNow >= ExpiresUtc.ToUniversalTime(); }
        }
    }
}
