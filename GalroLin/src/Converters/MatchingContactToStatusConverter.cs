/*
 * Maps a SimsMatchingPerson's confirmation state and chosen matching option to the visibility of
 * one status indicator, which the converter parameter selects. "NotResolved" shows when the match
 * is unconfirmed or no option is chosen. "CreateNewContact" and "SkipContact" show only for their
 * own options. Values that are not a SimsMatchingPerson collapse the indicator.
 */
using GalroLin.Helpers;
using GalroLin.Models.Sims;
using Common.Extensions;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalroLin.Converters
{
    public class MatchingContactToStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is SimsMatchingPerson matchingContact))
                return Visibility.Collapsed;

            // A null parameter becomes an empty string, and so falls through to the default rule
            // at the end.
            string context = parameter == null ? string.Empty : parameter.ToString();
            if (context == "NotResolved")
                return !matchingContact.IsConfirmed || matchingContact.ContactsMatchingOption == Enums.ContactsMatchingOptions.None ? Visibility.Visible : Visibility.Collapsed;
            else if (context == "CreateNewContact")
                return matchingContact.ContactsMatchingOption == Enums.ContactsMatchingOptions.NewContact ? Visibility.Visible : Visibility.Collapsed;
            else if (context == "SkipContact")
                return matchingContact.ContactsMatchingOption == Enums.ContactsMatchingOptions.SkipContact ? Visibility.Visible : Visibility.Collapsed;

            // For any other parameter, the options None, Unlink, NewContact and SkipContact always
            // collapse the indicator; any remaining option defers to IsConfirmed through
            // ToVisibility(false).
            return matchingContact.ContactsMatchingOption == Enums.ContactsMatchingOptions.None ||
                   matchingContact.ContactsMatchingOption == Enums.ContactsMatchingOptions.Unlink ||
                   matchingContact.ContactsMatchingOption == Enums.ContactsMatchingOptions.NewContact ||
                   matchingContact.ContactsMatchingOption == Enums.ContactsMatchingOptions.SkipContact ? Visibility.Collapsed : matchingContact.IsConfirmed.ToVisibility(false);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
