/*
 * Thin static wrappers that turn objects into JSON text and back using Newtonsoft.Json's default
 * settings.
 */
using Newtonsoft.Json;

namespace AlvaVio.AI.Shared.Communication;

public static class Serializer
{
    public static T? Deserialize<T>(string json)
    {
        return JsonConvert.DeserializeObject<T>(json);
    }

    public static string Serialize<T>(T obj) where T : class
    {
        return JsonConvert.SerializeObject(obj);
    }
}
