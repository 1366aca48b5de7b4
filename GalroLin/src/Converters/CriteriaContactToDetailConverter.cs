/*
 * Fills a grid group header from the first CriteriaContact in the group, returning one value
 * chosen by the converter parameter: text, a colour, an image, an icon kind or a visibility. Every
 * item in the group is cast to CriteriaContact, and an empty group yields null. Any exception
 * raised during the cast or the lookup is logged and turned into an empty string, so one bad group
 * does not break the header binding.
 */
using GalroLin.Models.App;
using Common;
using Common.Extensions;
using Common.Shared;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls.GridView;

namespace GalroLin.Converters
{
    public class CriteriaContactToDetailConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The two fallbacks differ: a value that is not a GroupViewModel gives an empty
            // string, while a model without a group gives null.
            if (!(value is GroupViewModel groupViewModel))
                return string.Empty;

            if (groupViewModel.Group == null)
                return null;

            try
            {
                // Cast throws if any item is not a CriteriaContact, and the catch below turns that
                // into an empty string.
                List<CriteriaContact> candidates = groupViewModel.Group.Items.Cast<CriteriaContact>().ToList();
                if (candidates.IsEmpty())
                    return null;

                var defaultAvatar = new Uri("pack://application:,,,/Assets/Images/DefaultUser.png", UriKind.RelativeOrAbsolute);
                // After the emptiness check, firstItem can still be null if the list holds a null
                // entry, which is why every case below guards against null.
                var firstItem = candidates.FirstOrDefault();
                string context = parameter?.ToString();

                switch (context)
                {
                    case "Batch":
                        // Batch counts from zero, so batch 0 is shown as "1." and batch 4 as "5.".
                        return firstItem == null ? string.Empty : $"{firstItem.Batch + 1}.";
                    case "ExportType":
                        if (firstItem == null)
                            return "Student:";

                        return firstItem.IsEnrolledStudent ? "Student:" : "Application:";
                    case "Background":
                        if (firstItem == null)
                            return SharedConstants.COLOR_WHITE;

                        // Even batches (0, 2, ...) get the block colour and odd batches get white,
                        // so adjacent groups are shaded differently.
                        return firstItem.Batch % 2 == 0 ? SharedConstants.COLOR_BLOCK : SharedConstants.COLOR_WHITE;
                    case "StudentFullName":
                        return firstItem?.StudentFullName;
                    case "StudentPhoto":
                        return firstItem?.StudentPhoto ?? new BitmapImage(defaultAvatar);
                    case "StudentDateOfBirth":
                        // DateTime.MinValue is treated as no date, just like null, and both give
                        // an empty string; otherwise the date is shown in parentheses as two-digit
                        // day, two-digit month and four-digit year.
                        if (firstItem == null || firstItem.StudentDateOfBirth == null || firstItem.StudentDateOfBirth == DateTime.MinValue)
                            return string.Empty;

                        return $"({firstItem.StudentDateOfBirth:dd-MM-yyyy})";
                    case "StudentRegistrationGroup":
                        // The registration group is shown only for enrolled students and the
                        // application status only for students who are not enrolled, so at most
                        // one of the two appears.
                        if (firstItem == null || !firstItem.IsEnrolledStudent || firstItem.StudentRegistrationGroup.IsNullOrWhiteSpace())
                            return string.Empty;

                        return $"Registration group: {firstItem.StudentRegistrationGroup}";
                    case "StudentApplicationStatus":
                        if (firstItem == null || firstItem.IsEnrolledStudent || firstItem.StudentApplicationStatus.IsNullOrWhiteSpace())
                            return string.Empty;

                        return $"Application status: {firstItem.StudentApplicationStatus}";
                    case "GenderVisibility":
                        if (firstItem == null || firstItem.StudentGender.IsNullOrWhiteSpace())
                            return Visibility.Hidden;

                        // Gender is compared after lower-casing and trimming. A blank gender hides
                        // the icon but keeps its space (Hidden), while any value other than "male"
                        // or "female" collapses it.
                        return firstItem.StudentGender.ToLowerTrim() != "male" &&
                               firstItem.StudentGender.ToLowerTrim() != "female" ? Visibility.Collapsed : Visibility.Visible;
                    case "GenderForeground":
                        if (firstItem == null || firstItem.StudentGender.IsNullOrWhiteSpace())
                            return SharedConstants.COLOR_PRIMARY;

                        // This uses the same three-way test: a blank or unrecognised gender gives
                        // the primary colour, "male" gives blue and "female" gives pink.
                        return firstItem.StudentGender.ToLowerTrim() != "male" &&
                               firstItem.StudentGender.ToLowerTrim() != "female" ? SharedConstants.COLOR_PRIMARY :
                               firstItem.StudentGender.ToLowerTrim() == "male" ? SharedConstants.COLOR_BLUE : SharedConstants.COLOR_PINK;
                    case "GenderKind":
                        if (firstItem == null || firstItem.StudentGender.IsNullOrWhiteSpace())
                            return PackIconKind.QuestionMark;

                        return firstItem.StudentGender.ToLowerTrim() != "male" &&
                               firstItem.StudentGender.ToLowerTrim() != "female" ? PackIconKind.QuestionMark :
                               firstItem.StudentGender.ToLowerTrim() == "male" ? PackIconKind.GenderMale : PackIconKind.GenderFemale;
                    case "IsValidReceiveParentalEmail":
                        if (firstItem == null)
                            return SharedConstants.COLOR_TRANSPARENT;

                        // A failed check shows the secondary colour, and a passing check stays
                        // transparent; the parental login case below follows the same rule.
                        return firstItem.IsValidReceiveParentalEmail ? SharedConstants.COLOR_TRANSPARENT : SharedConstants.COLOR_SECONDARY;
                    case "IsValidHasParentalLogin":
                        if (firstItem == null)
                            return SharedConstants.COLOR_TRANSPARENT;

                        return firstItem.IsValidHasParentalLogin ? SharedConstants.COLOR_TRANSPARENT : SharedConstants.COLOR_SECONDARY;
                    case "IsStudentCanCreateParentAccounts":
                        // The element is visible when the student lacks a valid parental login. A
                        // missing first item passes null to ToVisibility, which then decides the
                        // result.
                        bool? isVisible = firstItem == null ? null : !firstItem.IsValidHasParentalLogin;
                        return isVisible.ToVisibility();
                    default:
                        // An unknown or absent parameter falls back to the student's full name.
                        return firstItem?.StudentFullName;
                }
            }
            catch (Exception ex)
            {
                // Logging and returning an empty string keeps the failure from escaping the
                // binding.
                Log.Event("Cannot get criteria contact", ex);
                return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
