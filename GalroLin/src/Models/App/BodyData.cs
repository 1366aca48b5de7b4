using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    /// <summary>
    /// A request body that carries one object under "data", as the service reads posted records.
    /// </summary>
    public class BodyData<T>
    {
        public BodyData(T data)
        {
            Data = data;
        }

        [JsonProperty("data")]
        public T Data { get; }
    }
}
