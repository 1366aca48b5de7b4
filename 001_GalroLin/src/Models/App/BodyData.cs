using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    /// <summary>
    /// Request body that sends its item under the "data" key.
    /// </summary>
    public class BodyData<T>
    {
        public BodyData(T data)
        {
            Data = data;
        }

        [JsonProperty("data")] public T Data { get; set; }
    }
}
