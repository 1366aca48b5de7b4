using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// A model the Admissions+ server identifies by its own id, sent and read as "pelvania_id" like
    /// the other models that carry GalroLinId.
    /// </summary>
    public class BaseModelWithId : BaseModel
    {
        private string _galroLinId;

        [JsonProperty("pelvania_id")]
        public string GalroLinId
        {
            get => _galroLinId;
            set { _galroLinId = value; OnPropertyChanged(); }
        }
    }
}
