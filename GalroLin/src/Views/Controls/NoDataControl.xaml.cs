/*
 * Shows a placeholder picture for an empty list, choosing one of several bundled images from the
 * Type value. Type is a dependency property, so it can be set from XAML or a binding before the
 * control loads. The image is picked only in the Loaded handler, so changing Type after loading
 * leaves the picture unchanged.
 */
using System.Windows;
using Common.Controls;
using System.Windows.Media.Imaging;
using static GalroLin.Helpers.Enums;

namespace GalroLin.Views.Controls
{
    public partial class NoDataControl : BaseControl
    {
        /// <summary>
        /// The default metadata is Student, so a control with no Type set shows the student
        /// picture.
        /// </summary>
        public static DependencyProperty TypeProperty =
            DependencyProperty.Register("Type", typeof(NoDataType), typeof(OverlayControl),
                new PropertyMetadata(NoDataType.Student));

        /// <summary>
        /// The wrapper only forwards to GetValue and SetValue; logic added here would be skipped
        /// when XAML or a binding sets the value through the property system.
        /// </summary>
        public NoDataType Type
        {
            get { return (NoDataType) GetValue(TypeProperty); }
            set { SetValue(TypeProperty, value); }
        }

        public NoDataControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each pack URI names an image resource in the application assembly. A Type value without
        /// its own case falls through to the student image in the default branch.
        /// </summary>
        private void NoDataControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            switch (Type)
            {
                case NoDataType.Student:
                    ImgNoData.Source = new BitmapImage(new System.Uri("pack://application:,,,/Assets/Images/NoData/NoStudentData.png", System.UriKind.RelativeOrAbsolute));
                    break;
                case NoDataType.Application:
                    ImgNoData.Source = new BitmapImage(new System.Uri("pack://application:,,,/Assets/Images/NoData/NoApplicationData.png", System.UriKind.RelativeOrAbsolute));
                    break;
                case NoDataType.Contact:
                    ImgNoData.Source = new BitmapImage(new System.Uri("pack://application:,,,/Assets/Images/NoData/NoContactData.png", System.UriKind.RelativeOrAbsolute));
                    break;
                case NoDataType.Address:
                    ImgNoData.Source = new BitmapImage(new System.Uri("pack://application:,,,/Assets/Images/NoData/NoAddressData.png", System.UriKind.RelativeOrAbsolute));
                    break;
                case NoDataType.Class:
                    ImgNoData.Source = new BitmapImage(new System.Uri("pack://application:,,,/Assets/Images/NoData/NoClassData.png", System.UriKind.RelativeOrAbsolute));
                    break;
                case NoDataType.RegistrationGroup:
                    ImgNoData.Source = new BitmapImage(new System.Uri("pack://application:,,,/Assets/Images/NoData/NoRegistrationGroupData.png", System.UriKind.RelativeOrAbsolute));
                    break;
                default:
                    ImgNoData.Source = new BitmapImage(new System.Uri("pack://application:,,,/Assets/Images/NoData/NoStudentData.png", System.UriKind.RelativeOrAbsolute));
                    break;
            }
        }
    }
}
