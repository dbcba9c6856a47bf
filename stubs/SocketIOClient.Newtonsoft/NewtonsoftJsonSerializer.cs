// Stands in for the SocketIOClient.Newtonsoft.Json package (not served): a Newtonsoft-based IJsonSerializer for SocketIOClient 3.0.6.
using System.Collections.Generic;
using Newtonsoft.Json;
using SocketIOClient.JsonSerializer;

namespace SocketIOClient.Newtonsoft.Json
{
    // Serializes emitted arguments and deserializes received ones with Newtonsoft.Json, so JTokens
    // and classes with public fields go out as their JSON. Binary attachments are not used by the callers: byte[]
    // goes out as a base64 string and no bytes are attached.
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        public JsonSerializeResult Serialize(object[] data)
        {
            return new JsonSerializeResult
            {
                Json = JsonConvert.SerializeObject(data),
                Bytes = new List<byte[]>()
            };
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public T Deserialize<T>(string json, IList<byte[]> incomingBytes)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
