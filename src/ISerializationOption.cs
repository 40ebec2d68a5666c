/// <summary>
/// Contract for turning any object into a string and a string back into a given type.
/// </summary>
public interface ISerializationOption
{
    string Serialize<T>(T obj);
    T Deserialize<T>(string text);
}
