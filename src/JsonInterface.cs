/*
 * Abstracts JSON serialization so each caller passes in its own serializer implementation.
 */
namespace UnityJsonInterface
{
    /// <summary>
    /// JSON序列化接口，由调用方传入实现
    /// </summary>
    public interface JsonInterface
    {
        string SerializeObject(object value);
        T DeserializeObject<T>(string value);
    }
}
