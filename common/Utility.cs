using Newtonsoft.Json.Linq;

namespace Torritix.Pla.P1.Common
{
    public static class Utility
    {
        public static int StringToInt(string text)
        {
            int value;
            return int.TryParse(text, out value) ? value : 0;
        }

        /// <summary>
        /// True for well-formed JSON; malformed text throws a Newtonsoft.Json.JsonException.
        /// </summary>
        public static bool ValidateJson(string json)
        {
            JToken.Parse(json);
            return true;
        }
    }
}
