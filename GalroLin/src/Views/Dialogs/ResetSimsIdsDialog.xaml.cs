/*
 * Asks the user to reset SIMS IDs and shows how the reset went. One constructor prepares the
 * transition-data path with a given process; the other prepares the applications path and can
 * replace the three message texts. On load, the view model is built on a worker thread behind a
 * loading overlay. The Reset button runs the reset for the chosen path off the UI thread, swaps
 * the image and messages for success or failure, and stores the outcome that GetResult returns.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GalroLin.Helpers;
using GalroLin.ViewModels;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using static Common.Shared.SharedEnums;
using MaterialDesignThemes.Wpf;
using SIMS.Processes;
using static GalroLin.Helpers.Enums;
using System.Windows.Media.Animation;

namespace GalroLin.Views.Dialogs
{
    public partial class ResetSimsIdsDialog
    {
        /// <summary>
        /// Stays null until a reset finishes, so closing without resetting makes GetResult return
        /// null.
        /// </summary>
        private bool? _dialogResult;
        private readonly SyncType _syncType;
        private readonly ImportTransitionDataProcess _importTransitionDataProcess;
        /// <summary>
        /// Created in the Loaded handler off the UI thread; the transition-data reset calls it.
        /// </summary>
        public ResetSimsIdsViewModel ResetSimsIdsViewModel;

        public bool? GetResult()
        {
            return _dialogResult;
        }

        #region CONSTRUCTOR

        public ResetSimsIdsDialog(ImportTransitionDataProcess importTransitionDataProcess)
        {
            InitializeComponent();

            Log.Event(
                "Initialized"
            );

            _syncType = SyncType.ImportTransitionData;
            _importTransitionDataProcess = importTransitionDataProcess;
        }

        public ResetSimsIdsDialog(string reasonMessage = "", string instructionMessage = "", string questionMessage = "")
        {
            InitializeComponent();

            Log.Event(
                "Initialized"
            );

            _syncType = SyncType.ImportApplications;

            // Blank or whitespace arguments leave the text set in XAML in place.
            if (reasonMessage.IsNotNullOrWhiteSpace())
            {
                TxblReasonMessage.Text = reasonMessage;
            }

            if (instructionMessage.IsNotNullOrWhiteSpace())
            {
                TxblInstructionMessage.Text = instructionMessage;
            }

            if (questionMessage.IsNotNullOrWhiteSpace())
            {
                TxblQuestionMessage.Text = questionMessage;
            }
        }

        #endregion CONSTRUCTOR

        #region EVENT HANDLERS

        private async void ResetSimsIdsDialog_OnLoaded(
            object sender,
            RoutedEventArgs e
        )
        {
            OvcLoading.ShowLoading();

            await Task.Run(
                () => ResetSimsIdsViewModel = new ResetSimsIdsViewModel()
            );

            OvcLoading.HideLoading();
        }

        private void BtnRaiseTicket_OnClick(
            object sender,
            RoutedEventArgs e
        )
        {
            Log.Event(
                "Button RaiseTicket clicked"
            );

            new RaiseTicketDialog(
                FeedbackType.Issue,
                isTransparent: true
            ).ShowModal();
        }

        private async void BtnReset_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Event("Button Reset clicked");

            OvcLoading.ShowLoading();

            // Stays false if _syncType matches neither case, which is then shown as a failure.
            var result = false;

            switch (_syncType)
            {
                case SyncType.ImportApplications:
                    var simsApplicationProcess = new SimsApplicationProcess();

                    await Task.Run(() =>
                    {
                        // The students to reset come from Session.ResetStudents.
                        result = simsApplicationProcess.ResetSimsId(Session.ResetStudents);
                    });
                    break;

                case SyncType.ImportTransitionData:
                    await Task.Run(delegate
                    {
                        result = ResetSimsIdsViewModel.ResetSimsIds(_importTransitionDataProcess);
                    });
                    break;
            }

            // On failure the Reset button stays visible and Close is not shown, unlike the success
            // branch.
            if (!result)
            {
                SnbResetSimsIds.ShowMessage($"Cannot reset SIMS IDs", MessageType.Error);

                ImgRobot.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/SystemError.png"));
                TxblReasonMessage.Text = "We're sorry. Unexpected error occurred!";
                TxblInstructionMessage.Hide();
                TxblQuestionMessage.Hide();
            }
            else
            {
                SnbResetSimsIds.ShowMessage($"Reset SIMS IDs successfully", MessageType.Success);

                ImgRobot.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/Celebration.png"));
                TxblReasonMessage.Text = "Reset SIMS IDs successfully!";
                TxblInstructionMessage.Hide();
                TxblQuestionMessage.Hide();
                BtnReset.Hide();
                BtnClose.Show();
            }

            OvcLoading.HideLoading();

            // Stored after the UI is updated, so GetResult returns true or false from then on.
            _dialogResult = result;
        }

        private void BtnClose_OnClick(
            object sender,
            RoutedEventArgs e
        )
        {
            Log.Event(
                "Button Close clicked"
            );

            Close();
        }

        #endregion EVENT HANDLERS
    }
}
