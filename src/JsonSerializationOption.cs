using Newtonsoft.Json;

/// <summary>
/// Request and response bodies as JSON, through Newtonsoft.Json.
/// </summary>
public class JsonSerializationOption : ISerializationOption
{
    public string Serialize<T>(T obj)
    {
        return JsonConvert.SerializeObject(obj);
    }

    public T Deserialize<T>(string text)
    {
        return JsonConvert.DeserializeObject<T>(text);
    }
}
