/*
 * Converts between JSON text and objects with a new JavaScriptSerializer on each call, so callers
 * share no serializer state and its default input length and nesting limits apply.
 */
using System.Web.Script.Serialization;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// JSON text to objects and back.
    /// </summary>
    public static class JsonHelper
    {
        public static T JsonDeserialize<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }

        public static string JsonSerializer(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }
    }
}
