/*
 * Shows which contacts meet the chosen parental criteria before an export goes on, and records
 * whether the user confirmed. The constructor only stores its inputs, replacing null lists with
 * empty ones. The Loaded handler filters and binds them. The caller reads GetResult after the
 * window closes: true for Confirm, false for Cancel, and null when the window was closed another
 * way.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalroLin.Models.App;
using Common;
using Common.Controls;
using ExportType = GalroLin.Helpers.Enums.ExportType;

namespace GalroLin.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for CriteriaConfirmDialog.xaml
    /// </summary>
    public partial class CriteriaConfirmDialog : BaseDialog
    {
        private readonly ExportType _exportType;
        private readonly ObservableCollection<CriteriaContact> _contacts;
        private readonly List<string> _criteria;
        private readonly bool _isReceiveParentalEmail;
        private bool? _dialogResult;

        /// <summary>
        /// True only when Confirm was clicked; closing the window any other way leaves it null.
        /// </summary>
        public bool? GetResult()
        {
            return _dialogResult;
        }

        public CriteriaConfirmDialog(ExportType exportType, ObservableCollection<CriteriaContact> contacts, List<string> criteria, bool isReceiveParentalEmail)
        {
            InitializeComponent();
            Log.Event("Initialized");

            _exportType = exportType;
            // Null inputs become empty collections so the Loaded handler can count and filter
            // without checks; with no contacts the summary reads "0 of 0".
            _contacts = contacts ?? new ObservableCollection<CriteriaContact>();
            _criteria = criteria ?? new List<string>();
            _isReceiveParentalEmail = isReceiveParentalEmail;
        }

        /// <summary>
        /// Lists the ticked criteria and the contacts that meet them: those whose email or login
        /// flag the criteria left set.
        /// </summary>
        private void CriteriaConfirmDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            Log.Event("Loaded");

            var people = _exportType == ExportType.Student ? "students" : "applicants";
            // A single flag picks the filter: with parental email on, a contact counts when
            // CanReceiveParentalEmail is set, and otherwise when HasParentalLogin is set. For
            // example, 5 contacts of which 3 have login give "3 of 5" for a login export.
            var contacts = _contacts.Where(c => _isReceiveParentalEmail ? c.CanReceiveParentalEmail : c.HasParentalLogin).ToList();

            TxblHeader.Text = _isReceiveParentalEmail
                ? "These contacts will receive parental emails"
                : "These contacts will have parental login access";
            IcCriteria.ItemsSource = _criteria;
            TxblSummary.Text = $"{contacts.Count} of {_contacts.Count} contacts of the selected {people} meet the criteria.";
            GrdvContacts.ItemsSource = contacts;
        }

        private void BtnConfirm_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Confirm is OnClick");

            _dialogResult = true;
            Close();
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Cancel is OnClick");

            _dialogResult = false;
            Close();
        }
    }
}
