/*
 * Converts values to JSON and back, creating a new JavaScriptSerializer for each call, so the two
 * methods share no state.
 */
using System.Web.Script.Serialization;

namespace OSInteraction
{
    /*
     * JSON for the Obligation Service requests and replies.
     */
    internal static class SerializeUtil
    {
        public static string Serialize<T>(T value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }
    }
}
