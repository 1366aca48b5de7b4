/*
 * Shows a report count element only when the count is above zero. A plain value counts when its
 * string form parses as a double greater than 0. An AnalyticImportApplication is read through the
 * parameter instead, which names one of three groups (new application, existing application,
 * existing student) and one of three counters (synced success, synced fail, warning). Null values,
 * unparseable values and counts of zero or below collapse the element.
 */
using GalroLin.Models.App;
using Common.Extensions;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalroLin.Converters
{
    public class ReportCountToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return Visibility.Collapsed;

            string context = parameter == null ? string.Empty : parameter.ToString();
            AnalyticImportApplication analyticImportApplication = null;
            if (value is AnalyticImportApplication analyticObj)
            {
                analyticImportApplication = analyticObj;
            }
            else
            {
                // Every non-analytics value returns here. For example, "3" or 2.5 is shown, while
                // "0", "-1" or "abc" collapses. Parsing uses the current thread culture, not the
                // culture argument of the binding.
                bool isDouble = double.TryParse(value.ToString(), out double count2);
                return isDouble ? (count2 > 0).ToVisibility(false) : Visibility.Collapsed;
            }

            // The parameter must match a case exactly, dot included. A null parameter became an
            // empty string above and reaches the default case.
            switch (context)
            {
                case "NewApplication.SyncedSuccessCount":
                    return (analyticImportApplication.NewApplication.SyncedSuccessCount > 0).ToVisibility(false);
                case "NewApplication.SyncedFailCount":
                    return (analyticImportApplication.NewApplication.SyncedFailCount > 0).ToVisibility(false);
                case "NewApplication.WarningCount":
                    return (analyticImportApplication.NewApplication.WarningCount > 0).ToVisibility(false);
                case "ExistingApplication.SyncedSuccessCount":
                    return (analyticImportApplication.ExistingApplication.SyncedSuccessCount > 0).ToVisibility(false);
                case "ExistingApplication.SyncedFailCount":
                    return (analyticImportApplication.ExistingApplication.SyncedFailCount > 0).ToVisibility(false);
                case "ExistingApplication.WarningCount":
                    return (analyticImportApplication.ExistingApplication.WarningCount > 0).ToVisibility(false);
                case "ExistingStudent.SyncedSuccessCount":
                    return (analyticImportApplication.ExistingStudent.SyncedSuccessCount > 0).ToVisibility(false);
                case "ExistingStudent.SyncedFailCount":
                    return (analyticImportApplication.ExistingStudent.SyncedFailCount > 0).ToVisibility(false);
                case "ExistingStudent.WarningCount":
                    return (analyticImportApplication.ExistingStudent.WarningCount > 0).ToVisibility(false);
                default:
                    // For an analytics object, the default case parses the object's ToString()
                    // text, so the element collapses unless that text is a positive number.
                    bool isDouble2 = double.TryParse(value.ToString(), out double count);
                    return isDouble2 ? (count > 0).ToVisibility(false) : Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
