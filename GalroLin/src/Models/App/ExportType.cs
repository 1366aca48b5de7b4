/*
 * ExportType is a notifying model for one export choice: its enum Type, an image string, a title
 * and a description. Each setter stores the value and calls OnPropertyChanged without comparing it
 * to the old one.
 */
using static GalroLin.Helpers.Enums;
using Common.Models;

namespace GalroLin.Models.App
{
    public class ExportType : BaseModel
    {
        #region UI Properties

        // Contains the Exporter Type (Student or Application)
        private Helpers.Enums.ExportType _exportType;
        /// <summary>
        /// The enum is written as Helpers.Enums.ExportType because, inside this class, the bare
        /// name ExportType means the class itself, even with the using static import.
        /// </summary>
        public Helpers.Enums.ExportType Type
        {
            get { return _exportType; }
            set
            {
                _exportType = value;
                OnPropertyChanged();
            }
        }
        // Contains the Icon (Student or Application)
        private string _image;
        /// <summary>
        /// Stored as a plain string; the class does not check that it points to anything that
        /// exists.
        /// </summary>
        public string Image
        {
            get { return _image; }
            set
            {
                _image = value;
                OnPropertyChanged();
            }
        }

        // Contains the Title (Student or Application)
        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged();
            }
        }

        // Contains the Description (Student or Application)
        private string _description;
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged();
            }
        }

        #endregion
    }
}
