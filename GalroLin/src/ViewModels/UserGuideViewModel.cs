/*
 * Supplies the user-guide view with two fixed lists, built in code when the view model is created:
 * one document entry and three video entries. Each entry pairs a title with an image asset path, a
 * link and an icon kind. Nothing is fetched or refreshed afterwards, so changing a guide means
 * editing these lists.
 */
using System.Collections.ObjectModel;
using GalroLin.Models.App;
using Common.ViewModels;
using MaterialDesignThemes.Wpf;

namespace GalroLin.ViewModels
{
    public class UserGuideViewModel : BaseViewModel
    {
        private ObservableCollection<UserGuide> _userDocumentations;
        private ObservableCollection<UserGuide> _userVideos;

        public ObservableCollection<UserGuide> UserDocumentations
        {
            get => _userDocumentations;
            set => SetProperty(ref _userDocumentations, value);
        }

        public ObservableCollection<UserGuide> UserVideos
        {
            get => _userVideos;
            set => SetProperty(ref _userVideos, value);
        }

        public UserGuideViewModel()
        {
             // Both lists are assigned through the properties, so SetProperty can notify any
             // existing bindings.
             UserDocumentations = GetUserDocumentations();
             UserVideos = GetUserVideos();
        }

        private ObservableCollection<UserGuide> GetUserDocumentations()
        {
            return new ObservableCollection<UserGuide>
            {
                new ()
                {
                    // The document entry uses an arrow icon while every video entry uses the Video
                    // icon, which sets the two groups apart visually.
                    Title = "Application Guide Book",
                    Image = "/Assets/Images/UserGuide/GuideBook.png",
                    Url = "https://guides.example/app/user-guide.pdf",
                    Icon = PackIconKind.ArrowRightBold
                }
            };
        }

        private ObservableCollection<UserGuide> GetUserVideos()
        {
            return new ObservableCollection<UserGuide>
            {
                new ()
                {
                    // Entries appear in the order listed here, because the ObservableCollection
                    // keeps insertion order.
                    Title = "Installation",
                    Image = "/Assets/Images/UserGuide/Installation.png",
                    Url = "https://videos.example/share/installation",
                    Icon = PackIconKind.Video
                },

                new ()
                {
                    Title = "Import Applications",
                    Image = "/Assets/Images/UserGuide/Import.png",
                    Url = "https://videos.example/share/import-applications",
                    Icon = PackIconKind.Video
                },

                new ()
                {
                    Title = "Export Applications",
                    Image = "/Assets/Images/UserGuide/Export.png",
                    Url = "https://videos.example/share/export-applications",
                    Icon = PackIconKind.Video
                }
            };
        }
    }
}
