using System.Collections.Specialized;

namespace Torritix.Pla.P1.Common.Dto
{
    /// <summary>
    /// The body of an endpoint request; its pairs are what the request's HMAC is computed over.
    /// </summary>
    public class EndPointInfoRequest
    {
        public string Entropy { get; set; }

        public string SerialNumber { get; set; }

        public string GeoID { get; set; }

        public NameValueCollection ToNameValueCollection()
        {
            return new NameValueCollection
            {
                { "Entropy", Entropy },
                { "SerialNumber", SerialNumber },
                { "GeoID", GeoID },
            };
        }

        public override string ToString()
        {
            return string.Format("Entropy={0}, SerialNumber={1}, GeoID={2}", Entropy, SerialNumber, GeoID);
        }
    }
}
