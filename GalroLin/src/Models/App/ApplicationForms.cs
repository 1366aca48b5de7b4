/*
 * ApplicationForms wraps the array under the "application_forms" key in an ObservableCollection.
 * The Forms setter notifies when the whole collection is replaced, while the collection itself
 * reports adds and removes.
 */
using System.Collections.ObjectModel;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class ApplicationForms : BaseModel
    {
        #region Properties

        private ObservableCollection<ApplicationForm> _forms;

        [JsonProperty("application_forms")]
        public ObservableCollection<ApplicationForm> Forms
        {
            get { return _forms; }
            set
            {
                _forms = value;
                OnPropertyChanged();
            }
        }

        #endregion
    }
}
