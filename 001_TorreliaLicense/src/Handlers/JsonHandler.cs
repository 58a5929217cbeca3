/*
 * Wraps Json.NET behind ISerializer. Serialize writes dates in the Microsoft "\/Date(...)\/" form,
 * while Deserialize uses Json.NET's default settings.
 */
using Torrelia.License.Interfaces;
using Newtonsoft.Json;

namespace Torrelia.License.Handlers
{

    internal class JsonHandler : ISerializer
    {
        public T Deserialize<T>(string content)
        {
            var deserializedResult = JsonConvert.DeserializeObject<T>(content);
            return deserializedResult;
        }

        public string Serialize(object obj)
        {
            var settings = new JsonSerializerSettings()
            {
                DateFormatHandling = DateFormatHandling.MicrosoftDateFormat,
            };
            string result = JsonConvert.SerializeObject(obj, settings);
            return result;
        }
    }
}
