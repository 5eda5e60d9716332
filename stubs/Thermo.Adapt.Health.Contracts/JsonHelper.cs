// Replacement for the JSON helper of Thermo.Adapt.Health.Contracts, on Newtonsoft.Json.
using Newtonsoft.Json;

namespace Thermo.Adapt.Health.Contracts.SerializationHelper
{
    public class JsonHelper
    {
        // Auto writes and reads "$type" where an item is not of its declared type, so signature items keep their types
        private static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        public string SearializeJson<T>(T value, Formatting formatting)
        {
            return JsonConvert.SerializeObject(value, typeof(T), formatting, s_Settings);
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, s_Settings);
        }
    }
}
