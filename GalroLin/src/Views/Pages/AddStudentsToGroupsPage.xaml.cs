/*
 * Runs a three-step wizard page that puts the selected students of an application form into
 * matched registration groups. Step 0 needs at least one selected student, step 1 needs at least
 * one SimsRegistrationGroup matched to a GalroLinRegistrationGroup, and the last step confirms and
 * opens a modal AddStudentsToGroupsProcessPage. Loading starts on Loaded, which arms a one-shot
 * dispatcher timer that calls LoadData. Heavy view model work runs through Task.Run, and UI
 * changes go back through the Dispatcher. Navigation always goes through the Stepper children of
 * GrdSteppers: checking a Stepper runs Stepper_OnChecked, which animates the connector and swaps
 * panels. ResetPageStatus clears the shared state fields whenever the form changes, a refresh
 * runs, or an import ends.
 */
#pragma warning disable CS8632

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.ViewModels;
using GalroLin.Views.Dialogs;
using GalroLin.Views.Pages.Processes;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Settings;
using Humanizer;
using Common.Shared;

namespace GalroLin.Views.Pages;

public partial class AddStudentsToGroupsPage : BasePage
{
    #region Fields

    /// <summary>
    /// Stays null until LoadData builds it on a background thread. Every event handler below
    /// dereferences it, so they all assume the first load has finished; it is also assigned as the
    /// page DataContext.
    /// </summary>
    public AddStudentsToGroupsViewModel AddStudentsToGroupsViewModel;

    private const string MESSAGE_LOADING = "Loading Add Students To Groups page data";

    /// <summary>
    /// Row whose group combo box was loaded most recently, set by CboGalroLinGroups_OnLoaded.
    /// GrdvGalroLinGroups_OnSelectionChanging reads it to leave the row being edited out of its
    /// duplicate check. Every reset and form change sets it back to null.
    /// </summary>
    private SimsRegistrationGroup? _selectingSimsRegistrationGroup;
    /// <summary>
    /// One-shot timer: InitTimers creates it and LoadingTimer_OnTick stops and drops it on the
    /// first tick, so each arm triggers exactly one LoadData.
    /// </summary>
    private DispatcherTimer? _loadingTimer;
    /// <summary>
    /// Id of the chosen application form, or an empty string when none is chosen. It is passed to
    /// the process page and, on redirect, stored in Session.SelectedApplicationFormId.
    /// </summary>
    private string _currentFormId;
    /// <summary>
    /// Index into GrdSteppers.Children of the step being shown. Only AnimateSteppers changes it,
    /// and ShowStepperContent, ValidateCurrentStep and the Back/Next handlers read it.
    /// </summary>
    private int _currentStepIndex;
    /// <summary>
    /// Snapshot of the checked year groups, taken in LsbYearGroups_OnSelectionChanged and handed to
    /// AutoMatchingGroups.
    /// </summary>
    private List<SimsYearGroup>? _selectedYearGroups;
    private bool _isDataLoaded;
    /// <summary>
    /// Set to true once the step has been shown. After that, changes to the student selection or
    /// the matches enable or disable the step's Stepper directly; before that, it stays as
    /// ResetPageStatus left it.
    /// </summary>
    private bool _isSecondStepLoaded;
    private bool _isThirdStepLoaded;
    private bool _isRefreshing;
    /// <summary>
    /// True once the user accepts the name-mismatch warning in ValidateCurrentStep. Every change to
    /// the matches clears it, so the warning is asked again for the new matches.
    /// </summary>
    private bool _isWarningConfirm;
    /// <summary>
    /// Each summary rebuild clears these chart flags, so the chart animation plays once the next
    /// time the chart becomes visible.
    /// </summary>
    private bool _isStudentsChartAnimated;
    private bool _isRegistrationGroupsChartAnimated;
    /// <summary>
    /// Row under the open context menu, plus whether it was selected. Together they let
    /// CmnStudents_OnClosed restore the same brush property that CmnStudents_OnOpening changed.
    /// </summary>
    private GridViewRow? _rightClickedRow;
    private bool _isRightClickedRowSelected;
    /// <summary>
    /// Selected students, ordered newest UpdatedAt first; this is the list given to the process
    /// page.
    /// </summary>
    private List<Student> _selectedStudents = new();

    #endregion

    #region Constructor

    /// <summary>
    /// Builds the XAML tree only; data loading is deferred to the Loaded event and the timer it
    /// starts.
    /// </summary>
    public AddStudentsToGroupsPage()
    {
        InitializeComponent();

        Log.Event("Initialized");
    }

    #endregion

    #region Actions

    /// <summary>
    /// Full first load, and also the retry path. It shows the overlays, builds the view model off
    /// the UI thread, and stops with an error dialog when no current academic year came back. It
    /// then hands off to ValidateApplicationForms and, when that passes, fills the academic-year
    /// combo box and enables the steppers. Because the method is async void, callers never wait for
    /// it.
    /// </summary>
    private async void LoadData()
    {
        Log.Event("Loading data");

        LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.List);
        App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING, SharedEnums.MessageType.Info);
        BdrGroupsMatching.Hide();
        BdrImport.Hide();
        BdrFormOverlay.Show();
        SpnNoApplicationFormData.Hide();
        SpnInvalidApplicationFormData.Hide();
        GrdSteppers.Disable();
        BdrMainOverlay.Show();

        // The low-memory dialog is only a warning; loading continues whatever the user clicks.
        if (App.AvailableRam() < Constants.APP_MINIMUM_AVAILABLE_RAM)
        {
            new LowComputerMemoryWarningDialog().ShowModal();
        }

        // The view model constructor does the data loading, so it runs on the thread pool to keep
        // the UI responsive. The assignment is visible to the code below once the await completes.
        await Task.Run(() =>
        {
            AddStudentsToGroupsViewModel = new AddStudentsToGroupsViewModel(true);
        });

        // A null current academic year is treated as a failed load, and the view model's
        // ErrorMessage is shown.
        if (AddStudentsToGroupsViewModel.CurrentAcademicYear is null)
        {
            var errorDialog = new ErrorDialog(AddStudentsToGroupsViewModel.ErrorMessage, "ERROR");
            errorDialog.ShowModal();

            // A positive dialog result starts LoadData again from scratch, building a new view
            // model. Any other result moves the sidebar to its first item and leaves this page
            // unloaded.
            if (errorDialog.GetResult().ToBoolean())
            {
                LoadData();
            }
            else
            {
                App.MainWindow.NvSidebar.SelectedIndex = 0;
            }

            return;
        }

        // A false result means ValidateApplicationForms has already handled the overlays and
        // dialog and may have restarted LoadData itself, so this call only stops.
        if (!await ValidateApplicationForms())
        {
            return;
        }

        _isDataLoaded = true;
        DataContext = AddStudentsToGroupsViewModel;

        if (AddStudentsToGroupsViewModel.CurrentAcademicYear is null)
        {
            CboAcademicYears.Items.Remove(CboiCurrentAcademicYear);
        }
        else
        {
            // Builds the label from the start and end years; for example, start year 2 and end
            // year 3 would read "2/3".
            TxblCurrentAcademicYear.Text = $"{AddStudentsToGroupsViewModel.CurrentAcademicYear.StartDate.Year}/" + $"{AddStudentsToGroupsViewModel.CurrentAcademicYear.EndDate.Year}";
        }

        // A missing next academic year removes its item, so only years that exist can be picked.
        if (AddStudentsToGroupsViewModel.NextAcademicYear is null)
        {
            CboAcademicYears.Items.Remove(CboiNextAcademicYear);
        }
        else
        {
            TxblNextAcademicYear.Text = $"{AddStudentsToGroupsViewModel.NextAcademicYear.StartDate.Year}/" + $"{AddStudentsToGroupsViewModel.NextAcademicYear.EndDate.Year}";
        }

        GrdSteppers.Enable();
        StpForms.Enable();
        // The form id is cleared before ResetPageStatus, so the page starts with no form counted
        // as selected.
        _currentFormId = string.Empty;
        ResetPageStatus();
        BdrFormOverlay.Show();
        BdrMainOverlay.Hide();
        SpnNoApplicationFormData.Hide();
        SpnInvalidApplicationFormData.Hide();
        SpnNoStudentData.Hide();
        SpnInstructions.Show();
        App.MainWindow.OvcLoading.UpdateTitle("Add Students to Groups");
        App.MainWindow.OvcLoading.HideLoading();

        Log.Event("Loaded data");
    }

    /// <summary>
    /// Returns true only when the view model has at least one application form. Otherwise it shows
    /// the empty-state panels and an error dialog with a retry button. A retry calls LoadData,
    /// which is not awaited, so the method still returns false and the caller must stop its own
    /// flow.
    /// </summary>
    private async Task<bool> ValidateApplicationForms()
    {
        if (AddStudentsToGroupsViewModel.ApplicationForms.IsNotEmpty())
        {
            BdrMainOverlay.Hide();
            SpnNoAcademicYearData.Hide();
            SpnNoApplicationFormData.Hide();
            SpnNoStudentData.Hide();
            SpnInstructions.Show();

            return true;
        }

        const string exceptionMessage = "We cannot find any active application forms";

        App.MainWindow.OvcLoading.UpdateMessage(exceptionMessage, SharedEnums.MessageType.Error);
        // The pause keeps the error text on the loading overlay before the overlay is hidden.
        await ThreadHelpers.Sleep();

        Log.Event(exceptionMessage, SharedEnums.LogLevel.Error);
        SpnNoStudentData.Hide();
        SpnInstructions.Hide();
        BdrFormOverlay.Show();
        SpnNoApplicationFormData.Show();
        BdrMainOverlay.Hide();
        App.MainWindow.OvcLoading.HideLoading();
        App.MainWindow.OvcLoading.UpdateMessageColor();

        var errorDialog = new ErrorDialog(exceptionMessage, "ERROR", "TRY AGAIN", "Please click here to see how to activate your application form.", "https://www.loom.com/share/c9910df41c004da9a22145eb608490dc");
        errorDialog.ShowModal();

        if (!errorDialog.GetResult().ToBoolean())
        {
            return false;
        }

        // Puts the loading overlay back before the fresh LoadData attempt.
        App.MainWindow.OvcLoading.ShowLoading("Admissions+ SIMS App", MESSAGE_LOADING);
        await ThreadHelpers.Sleep();

        LoadData();
        return false;
    }

    /// <summary>
    /// Public refresh entry point. It returns true only when the forms reload and validate. If the
    /// first load never succeeded, it starts LoadData and returns false. Otherwise it holds
    /// _isRefreshing for the duration, so the selection handlers know a refresh is in progress.
    /// </summary>
    public async Task<bool> Refresh()
    {
        if (!_isDataLoaded)
        {
            App.MainWindow.OvcLoading.UpdateMessage(MESSAGE_LOADING);
            await ThreadHelpers.Sleep();

            LoadData();
            return false;
        }

        // While this flag is set, LsbForms_OnSelectionChanged can finish the refresh itself, and
        // LsbYearGroups_OnSelectionChanged leaves the loading overlay up.
        _isRefreshing = true;

        App.MainWindow.OvcLoading.UpdateMessage("Refreshing data");
        BdrMainOverlay.Show();

        await ThreadHelpers.Sleep(1.Seconds());
        // Dispatcher.Invoke returns the async lambda's Task<bool>, and Task.Run unwraps it, so
        // isValid is the lambda's own result. All UI work inside the lambda still runs on the UI
        // thread.
        var isValid = await Task.Run(() =>
        {
            // The task of the async lambda is awaited, so the form list reset below has ended
            // when the second sleep starts.
            return Dispatcher.Invoke(async () =>
            {
                ResetPageStatus();
                // This reload runs on the UI thread because it is inside the dispatched lambda.
                AddStudentsToGroupsViewModel.ReloadApplicationForms();

                if (!await ValidateApplicationForms())
                {
                    BdrMainOverlay.Hide();
                    return false;
                }

                // Rebinds the list to the reloaded collection and clears its selection. The
                // student selection and the group being edited are then cleared so they match an
                // empty form choice.
                LsbForms.ItemsSource = AddStudentsToGroupsViewModel.ApplicationForms;
                LsbForms.SelectedIndex = -1;
                GrdvStudents.ClearSelectedItems();
                _selectedStudents = new List<Student>();
                _selectingSimsRegistrationGroup = null;
                return true;
            });
        });

        // On failure, the overlays and dialog are already handled, so only the flag is reset.
        if (!isValid)
        {
            _isRefreshing = false;
            return false;
        }

        await ThreadHelpers.Sleep(1.Seconds());
        _isRefreshing = false;
        App.MainWindow.OvcLoading.HideLoading();
        NotificationHelpers.ShowNotification("Add Students to Groups", "Refresh successfully");
        BdrMainOverlay.Hide();

        return true;
    }

    /// <summary>
    /// Stops any earlier timer before replacing it, so two ticks never both call LoadData.
    /// Background priority lets the tick run after higher-priority dispatcher work, one second
    /// after the page loads.
    /// </summary>
    private void InitTimers()
    {
        Log.Event("Initializing timers");

        _loadingTimer?.Stop();
        _loadingTimer = new(DispatcherPriority.Background)
        {
            Interval = 1.Seconds()
        };
        _loadingTimer.Tick += LoadingTimer_OnTick;
        _loadingTimer.Start();
    }

    /// <summary>
    /// Moves the progress connector between steps by animating the ScaleX of StConnector. The
    /// fraction for a step is index divided by (child count − 1). With three children, step 0 maps
    /// to 0, step 1 to 0.5 and step 2 to 1, so going from step 0 to step 2 animates 0 to 1 over 250
    /// ms.
    /// </summary>
    private void AnimateSteppers(int currentIndex)
    {
        Log.Event($"Animate steppers to index {currentIndex}");

        try
        {
            // A fresh NameScope is set and StConnector registered on every call, because
            // Storyboard.SetTargetName is resolved through the namescope of the element passed to
            // Begin.
            NameScope.SetNameScope(this, new NameScope());

            RegisterName("StConnector", StConnector);

            // This check comes after the name registration, so the scope is rebuilt even when no
            // animation runs.
            if (_currentStepIndex == currentIndex)
            {
                return;
            }

            var wpfStepsCount = GrdSteppers.Children.Count - 1;
            DoubleAnimation steppersDoubleAnimation = new()
            {
                From = 1f / wpfStepsCount * _currentStepIndex,
                To = 1f / wpfStepsCount * currentIndex,
                Duration = 250.Milliseconds()
            };

            Storyboard steppersStoryboard = new();
            Storyboard.SetTargetProperty(steppersDoubleAnimation, new(ScaleTransform.ScaleXProperty));
            Storyboard.SetTargetName(steppersDoubleAnimation, "StConnector");
            steppersStoryboard.Children.Add(steppersDoubleAnimation);
            steppersStoryboard.Begin(this);
        }
        catch (Exception exception)
        {
            Log.Event($"Cannot animate steppers to index: '{currentIndex}'", exception, SharedEnums.LogLevel.Error);
        }

        // The step index is updated even when the animation throws, so step state never depends on
        // the animation working.
        _currentStepIndex = currentIndex;
    }

    /// <summary>
    /// Shows the panel for _currentStepIndex and sets up the Back and Next buttons. Next starts
    /// enabled only while the form overlay is hidden, which is the case once a form with students
    /// has loaded. On the last step, Next is labelled IMPORT because BtnNext_OnClick starts the
    /// import there.
    /// </summary>
    private void ShowStepperContent()
    {
        Log.Event($"Show step '{_currentStepIndex}' content");

        BdrYearGroups.Visibility = (_currentStepIndex == 0).ToVisibility();
        BdrGroupsMatching.Visibility = (_currentStepIndex == 1).ToVisibility();
        BdrImport.Visibility = (_currentStepIndex == 2).ToVisibility();
        BtnBack.IsEnabled = _currentStepIndex != 0;
        BtnNext.IsEnabled = !BdrFormOverlay.Visibility.ToBoolean();
        string nextText = _currentStepIndex == 2 ? "IMPORT" : "NEXT";
        BtnNext.Content = nextText;

        switch (_currentStepIndex)
        {
            case 1:
                StpGroupsMatching.Enable();
                _isSecondStepLoaded = true;
                // On the matching step, this overrides the earlier value: Next also needs both
                // GalroLin registration groups and matching groups to exist.
                BtnNext.IsEnabled = AddStudentsToGroupsViewModel.GalroLinRegistrationGroups.IsNotEmpty() && AddStudentsToGroupsViewModel.MatchingGroups.IsNotEmpty();
                break;
            case 2:
                StpImport.Enable();
                _isThirdStepLoaded = true;
                break;
        }
    }

    /// <summary>
    /// Gatekeeper for BtnNext_OnClick. Step 0 needs a persistent student selection. Step 1 needs at
    /// least one match and, unless already confirmed, a match whose SIMS short name equals the
    /// first chosen group name after lower-casing and trimming. For example, " 7A " against "7a"
    /// passes silently, while "7A" against "8A" raises the warning.
    /// </summary>
    private bool ValidateCurrentStep()
    {
        Log.Event($"Validate step '{_currentStepIndex}'");

        switch (_currentStepIndex)
        {
            case 0:
                if (GrdvStudents.PersistentSelectedItems().IsEmpty())
                {
                    Log.Event("Please select at least one Student in order to continue to next step", SharedEnums.LogLevel.Warn);
                    SnbAddStudentsToGroups.ShowMessage("Please select at least one Student in order to continue to next step", SharedEnums.MessageType.Error);

                    return false;
                }

                break;
            case 1:
                // All returns true on an empty collection, so having no matching groups blocks the
                // step just as having no matches does.
                if (AddStudentsToGroupsViewModel.MatchingGroups.All(g => !g.IsMatched))
                {
                    Log.Event("Please match at least one Group in order to continue to next step", SharedEnums.LogLevel.Warn);
                    SnbAddStudentsToGroups.ShowMessage("Please match at least one Group in order to continue to next step", SharedEnums.MessageType.Error);

                    return false;
                }

                if (!_isWarningConfirm)
                {
                    if (AddStudentsToGroupsViewModel.MatchingGroups.Any(g => g.IsMatched && g.ShortName.ToLowerTrim() != g.SelectedGalroLinRegistrationGroups.FirstOrDefault()?.Name.ToLowerTrim()))
                    {
                        var dialogResult = new WarningDialog("Looking at the group names, we are worried that the year group of the groups you have chosen in SIMS don't match the year groups in A+." + Environment.NewLine + "Are you sure these are the correct matches?", "Warning", "Yes, I am sure", "Let me double check");

                        dialogResult.ShowModal();
                        _isWarningConfirm = dialogResult.GetResult().ToBoolean();

                        return _isWarningConfirm;
                    }
                }

                break;
        }

        return true;
    }

    /// <summary>
    /// Writes into the TextBlock tagged "Total: " found under the grid's parent. If the layout has
    /// no such block, it does nothing.
    /// </summary>
    private void UpdateTotalContent(RadGridView gridView, string totalContent)
    {
        var parent = gridView.Parent as FrameworkElement;
        var textBlockTotal = parent?.FindChildByTag<TextBlock>("Total: ");

        if (textBlockTotal is null)
        {
            return;
        }

        textBlockTotal.Text = totalContent;
    }

    /// <summary>
    /// An empty or whitespace selectedContent falls back to the grid's SelectedItems count. Any
    /// other text, including "0", is written as given. The registration groups grid passes the
    /// "Matched: " tag instead of the default.
    /// </summary>
    private void UpdateSelectedContent(RadGridView gridView, string selectedContent = "", string tag = "Selected: ")
    {
        var parent = gridView.Parent as FrameworkElement;
        var textBlockSelected = parent?.FindChildByTag<TextBlock>(tag);

        if (textBlockSelected is null)
        {
            return;
        }

        if (selectedContent.IsNullOrWhiteSpace())
        {
            textBlockSelected.Text = gridView.SelectedItems.Count.ToString();
        }
        else
        {
            textBlockSelected.Text = selectedContent;
        }
    }

    /// <summary>
    /// Rebuilds the two-slice groups chart from MatchingGroups. With 8 groups and 6 matched, the
    /// slices are 6 (75%) and 2 (25%). Multiplying by 1f forces float division, so zero groups
    /// gives NaN percentages rather than an exception.
    /// </summary>
    private void UpdateGroupsSummary()
    {
        // Cleared so the groups chart replays its animation the next time it becomes visible.
        _isRegistrationGroupsChartAnimated = false;

        var totalGroupsCount = AddStudentsToGroupsViewModel.MatchingGroups.Count * 1f;
        var matchedGroupsCount = AddStudentsToGroupsViewModel.MatchingGroups.Count(g => g.IsMatched) * 1f;
        AddStudentsToGroupsViewModel.GroupsSummary = new()
        {
            new()
            {
                Label = "Matched group".Pluralize(),
                Value = matchedGroupsCount,
                Percentage = matchedGroupsCount / totalGroupsCount * 100,
                Color = SharedConstants.COLOR_CHART_GREEN
            },
            new()
            {
                Label = "Skip group".Pluralize(),
                Value = totalGroupsCount - matchedGroupsCount,
                Percentage = (totalGroupsCount - matchedGroupsCount) / totalGroupsCount * 100,
                Color = SharedConstants.COLOR_CHART_PURPLE
            }
        };
    }

    /// <summary>
    /// The grid's search panel may not exist yet when this runs, so the method polls for it every
    /// 100 ms. The timeout counter adds 0.1 per attempt, giving up after about ten tries, roughly
    /// one second. It then sets the watermark and moves the control stored in gridView.Tag into the
    /// search panel border tagged "BdrExtraControls".
    /// </summary>
    private async Task LoadExtraUI(RadGridView gridView, string watermarkContent)
    {
        Log.Event("Loading extra UI");

        GridViewSearchPanel? searchPanel = null;
        var timeout = 0f;

        while (searchPanel is null)
        {
            if (timeout >= 1)
            {
                Log.Event("Cannot find search bar until time out", SharedEnums.LogLevel.Error);
                break;
            }

            searchPanel = gridView.FindChildByType<GridViewSearchPanel>();
            timeout += 0.1f;
            await ThreadHelpers.Sleep(100.Milliseconds());
        }

        var watermarkTextBox = searchPanel?.FindChildByType<RadWatermarkTextBox>();

        if (watermarkTextBox is null)
        {
            return;
        }

        watermarkTextBox.WatermarkContent = watermarkContent.CreateWaterMarkContent();

        var searchPanelBorders = searchPanel.ChildrenOfType<Border>().ToList();

        if (searchPanelBorders.IsEmpty())
        {
            return;
        }

        var borderExtraControls = searchPanelBorders.FirstOrDefault(b => b.Tag?.ToString() == "BdrExtraControls");

        if (borderExtraControls is null)
        {
            return;
        }

        // An existing child means the extra controls were already moved on an earlier visibility
        // change, which makes repeated calls harmless.
        if (borderExtraControls.Child is not null)
        {
            return;
        }

        var extraControls = gridView.Tag as FrameworkElement;

        if (extraControls is null)
        {
            return;
        }

        var extraUi = extraControls as UIElement;
        // The element is removed from GrdAdditionalControls before being reparented, because a WPF
        // element can have only one logical parent.
        GrdAdditionalControls.Children.Remove(extraControls);
        borderExtraControls.Child = extraUi;
    }

    /// <summary>
    /// Sets the select-all border's label to the action the next click will perform.
    /// </summary>
    private void UpdateAllFieldsUI(Border? bdrAllFields, bool isAllSelected)
    {
        var borderText = bdrAllFields?.FindChildByType<TextBlock>();

        if (borderText is null)
        {
            return;
        }

        borderText.Text = isAllSelected ? "Deselect all" : "Select all";
    }

    /// <summary>
    /// Returns the wizard to step 0 with nothing selected. It clears app tracking, disables the
    /// buttons and later steppers, resets every per-form flag and selection, clears grid filters
    /// and selections, and empties the view model data. It does not touch _currentFormId or the
    /// forms list selection; callers handle those.
    /// </summary>
    private void ResetPageStatus()
    {
        Log.Event("Reset page status");

        App.AppTracking.CurrentApplicationForm = string.Empty;
        App.AppTracking.IsAddingStudentsToGroups = false;

        BtnNext.Disable();
        BtnBack.Disable();
        App.MainWindow.IsInProgress = false;

        _selectedYearGroups = null;
        _isSecondStepLoaded = false;
        _isThirdStepLoaded = false;
        _isWarningConfirm = false;
        _isStudentsChartAnimated = false;
        _isRegistrationGroupsChartAnimated = false;
        _selectingSimsRegistrationGroup = null;
        _selectedStudents = new();

        _rightClickedRow = null;
        _isRightClickedRowSelected = false;

        StpGroupsMatching.Disable();
        StpImport.Disable();

        // Checking the first stepper raises Stepper_OnChecked, which animates back to step 0 and
        // shows its panel.
        StpForms.Check();
        CboAcademicYears.SelectedIndex = -1;
        LsbYearGroups.SelectedIndex = -1;

        GrdvStudents.OnClearFilters();
        GrdvRegistrationGroups.OnClearFilters();

        GrdvStudents.ClearSelectedItems();
        GrdvRegistrationGroups.ClearSelectedItems();

        BdrStudentsNotFound.Hide();
        BdrGroupsNotFound.Hide();
        SpnNoApplicationFormData.Hide();
        SpnInvalidApplicationFormData.Hide();

        AddStudentsToGroupsViewModel.ClearDataSource();
        AddStudentsToGroupsViewModel.ResetSummaryStatus();
    }

    /// <summary>
    /// Runs after the final confirmation and is not awaited by BtnNext_OnClick. It hands the form,
    /// the ordered selected students, the view model's process object and the chosen academic year
    /// to the modal process page. Once that page closes, it resets the page, reloads forms off the
    /// UI thread, and may offer the feedback dialog.
    /// </summary>
    private async void AddStudentsToGroups()
    {
        App.AppTracking.IsAddingStudentsToGroups = true;
        BdrMainOverlay.Show();
        App.MainWindow.OvcLoading.ShowLoading("Starting adding Student to groups process");
        
        Log.Event("Add students to groups with Application form: '" + _currentFormId + "'");

        // Select selected academic year to add students to groups
        var selectedAcademicYear = CboiCurrentAcademicYear.IsSelected ?
            AddStudentsToGroupsViewModel.CurrentAcademicYear :
            AddStudentsToGroupsViewModel.NextAcademicYear;
        // ShowModal blocks until the process page closes, so everything below runs only after the
        // process ends.
        new AddStudentsToGroupsProcessPage(AddStudentsToGroupsViewModel.GetApplicationForm(_currentFormId), _selectedStudents, AddStudentsToGroupsViewModel.AddStudentsToGroupsProcess, selectedAcademicYear).ShowModal();

        LoadingHelpers.SwitchMode(SharedEnums.LoadingMode.List);
        App.MainWindow.OvcLoading.ShowLoading("Finalising add students to groups process");
        await ThreadHelpers.Sleep();

        _currentFormId = string.Empty;
        ResetPageStatus();
        BdrStudentOverlay.Hide();

        // Forms are reloaded off the UI thread so the list reflects the state after the process.
        await Task.Run(() =>
        {
            AddStudentsToGroupsViewModel.ReloadApplicationForms();
        });

        LsbForms.SelectedIndex = -1;

        // Scrolls the list back to the top item when any forms remain.
        if (AddStudentsToGroupsViewModel.ApplicationForms.Any())
        {
            LsbForms.ScrollIntoView(AddStudentsToGroupsViewModel.ApplicationForms.First());
        }

        SpnNoStudentData.Hide();
        SpnInstructions.Show();
        BdrFormOverlay.Show();

        BtnBack.Disable();
        BtnNext.Disable();

        GrdvStudents.OnClearFilters();
        GrdvStudents.SelectedItem = null;
        GrdvStudents.ClearSelectedItems();

        _selectedStudents = new();

        // Rate app
        if (App.MainWindow.CheckSimsDllFileVersions() && App.AppSettings.SchoolSettings.FirstOrDefault(s => s.IsActive) is SimsAppSettings.SchoolSetting activeSchool && (activeSchool.LastReferralTime is null || activeSchool.LastReferralTime <= DateTime.Now.Subtract(90.Days())))
        {
            new ShareFeedbackDialog(false).ShowModal();
        }

        BdrMainOverlay.Hide();
        App.MainWindow.OvcLoading.HideLoading();
    }

    /// <summary>
    /// Each "not found" border keeps the grid it covers in its Tag. The border matching the given
    /// grid is shown exactly when that grid's filtered Items view is empty.
    /// </summary>
    private void UpdateNotFoundOverlay(RadGridView? gridView)
    {
        if (gridView == BdrStudentsNotFound.Tag as RadGridView)
        {
            BdrStudentsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
        }
        else if (gridView == BdrGroupsNotFound.Tag as RadGridView)
        {
            BdrGroupsNotFound.Visibility = gridView.Items.IsEmpty.ToVisibility();
        }
    }

    /// <summary>
    /// Opens the student's page under Session.SchoolApiUrl with the system shell. It returns true
    /// for any Student row, even when opening fails and is only logged. It returns false for other
    /// rows so the caller can mark the click handled.
    /// </summary>
    private bool ViewOnGalroLin(GridViewRow clickedRow)
    {
        if (clickedRow.DataContext is Student student)
        {
            try
            {
                WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + student.GalroLinId);
            }
            catch (Exception exception)
            {
                Log.Event("Cannot view student " + student.FullName + " on Admissions+", exception, SharedEnums.LogLevel.Error);
            }

            return true;
        }

        return false;
    }

    #endregion

    #region Events

    /// <summary>
    /// Loaded fires each time the page re-enters the visual tree. Once data has loaded, the timer
    /// is not armed again, so existing state survives navigation.
    /// </summary>
    private void AddStudentsToGroupsPage_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_isDataLoaded)
        {
            return;
        }

        Log.Event("Loaded");
        InitTimers();
    }

    /// <summary>
    /// Stops snackbar tracking for this page's snackbar while the page is out of the tree.
    /// </summary>
    private void AddStudentsToGroupsPage_OnUnloaded(object sender, RoutedEventArgs e)
    {
        Log.Event("Unloaded");
        SnackbarHelpers.Untrack(SnbAddStudentsToGroups);
    }

    private void GridView_OnFilterOperatorsLoading(object sender, FilterOperatorsLoadingEventArgs e)
    {
        e.OnFilterOperatorsLoading();
    }

    private void GridView_OnFiltering(object sender, GridViewFilteringEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        gridView.OnFiltering(e);
    }

    private void GridView_OnFiltered(object sender, GridViewFilteredEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        gridView.OnFiltered();
        UpdateTotalContent(gridView, gridView.Items.Count.ToString());
        UpdateNotFoundOverlay(gridView);
    }

    private void GridView_OnSearched(object sender, GridViewSearchedEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        UpdateNotFoundOverlay(gridView);
    }

    /// <summary>
    /// Only the multi-group column is changed. Its cells may hold several group names joined by
    /// newlines, so each value is trimmed, de-duplicated, then split into single names and
    /// de-duplicated again. For example, "7A" and "7A\n7B" give a filter list of 7A and 7B.
    /// Trimming happens before the split, so inner lines are not trimmed.
    /// </summary>
    private void GridView_OnDistinctValuesLoading(object sender, GridViewDistinctValuesLoadingEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        if (e.Column.UniqueName != "A+ Groups")
        {
            return;
        }

        var distinctValues = gridView.GetDistinctValues(e.Column, false)
            .OfType<string>()
            .Select(g => g.Trim())
            .Distinct()
            .SelectMany(g => g.Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList())
            .Distinct();

        e.ItemsSource = distinctValues;
    }

    /// <summary>
    /// Refreshes the total and selected counters after the students grid rebinds.
    /// </summary>
    private void GrdvStudents_OnDataLoaded(object sender, EventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        Log.Event("GridView Students is OnDataLoaded");
        UpdateTotalContent(gridView, gridView.Items.Count.ToString());
        UpdateSelectedContent(gridView);
    }

    /// <summary>
    /// Each visibility change retries LoadExtraUI, because the search panel only exists once the
    /// grid has a template. The child check inside stops a second move.
    /// </summary>
    private async void GrdvStudents_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        await LoadExtraUI(gridView, "Search applicants");
    }

    /// <summary>
    /// Recomputes everything that depends on the student selection after a 100 ms delay. It builds
    /// the ordered _selectedStudents, the select-all label, the counter and the students chart.
    /// With 40 students and 10 selected, the slices are 10 (25%) and 30 (75%). Next and any
    /// already-visited later steppers are enabled only while something is selected.
    /// </summary>
    private async void GrdvStudents_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        Log.Event("GridView Students is OnSelectionChanged");

        _isStudentsChartAnimated = false;
        await ThreadHelpers.Sleep(100.Milliseconds());

        var totalStudentsCount = AddStudentsToGroupsViewModel.Students.Count * 1f;
        var selectedStudents = gridView.PersistentSelectedItems().Select(s => (Student)s).ToList();
        _selectedStudents = selectedStudents.OrderByDescending(s => s.UpdatedAt).ToList();

        UpdateAllFieldsUI(BdrAllStudents, gridView.IsSelectAll());
        UpdateSelectedContent(gridView, gridView.PersistentSelectedItems().Count.ToString());

        AddStudentsToGroupsViewModel.StudentsSummary = new()
        {
            new()
            {
                Label = "Selected student".Pluralize(),
                Value = _selectedStudents.Count,
                Percentage = _selectedStudents.Count / totalStudentsCount * 100,
                Color = SharedConstants.COLOR_CHART_BLUE
            },
            new()
            {
                Label = "Skip student".Pluralize(),
                Value = totalStudentsCount - _selectedStudents.Count,
                Percentage = (totalStudentsCount - _selectedStudents.Count) / totalStudentsCount * 100,
                Color = SharedConstants.COLOR_CHART_GRAY
            }
        };

        BtnNext.IsEnabled = gridView.PersistentSelectedItems().Any();

        if (_isSecondStepLoaded)
        {
            StpGroupsMatching.IsEnabled = gridView.PersistentSelectedItems().Any();
        }

        if (_isThirdStepLoaded)
        {
            StpImport.IsEnabled = gridView.PersistentSelectedItems().Any();
        }
    }

    /// <summary>
    /// After the registration groups rebind, the counter shows matched groups under the "Matched: "
    /// tag rather than selected rows, and the groups chart is rebuilt.
    /// </summary>
    private void GrdvRegistrationGroups_OnDataLoaded(object sender, EventArgs e)
    {
        if (sender is not RadGridView gridView)
        {
            return;
        }

        Log.Event("GridView RegistrationGroups is OnDataLoaded");
        UpdateTotalContent(gridView, gridView.Items.Count.ToString());
        UpdateSelectedContent(gridView, AddStudentsToGroupsViewModel.MatchingGroups.Count(g => g.IsMatched).ToString(), "Matched: ");
        UpdateGroupsSummary();
    }

    /// <summary>
    /// Attached to each group combo box's drop-down grid by CboGalroLinGroups_OnLoaded, and it
    /// depends on _selectingSimsRegistrationGroup having been set there. It cancels picking a
    /// GalroLin group that is already the first chosen group of another row, meaning a different
    /// SimsId. Only the first group of each other row is compared.
    /// </summary>
    private void GrdvGalroLinGroups_OnSelectionChanging(object sender, SelectionChangingEventArgs e)
    {
        if (sender is not RadGridView)
        {
            return;
        }

        var addedGroups = e.AddedItems.Cast<GalroLinRegistrationGroup>().ToList();

        if (addedGroups.IsEmpty())
        {
            return;
        }

        var selectedGalroLinGroup = addedGroups.First();
        var matchedGroup = AddStudentsToGroupsViewModel.MatchingGroups.FirstOrDefault(g => g.SimsId != _selectingSimsRegistrationGroup.SimsId && g.SelectedGalroLinRegistrationGroups.FirstOrDefault()?.GalroLinId == selectedGalroLinGroup.GalroLinId);

        if (matchedGroup is null)
        {
            return;
        }

        SnbAddStudentsToGroups.ShowMessage("Selected A+ group has been matched to the SIMS Registration group " + matchedGroup.FullName, SharedEnums.MessageType.Error);
        e.Cancel = true;
        e.Handled = true;
    }

    /// <summary>
    /// Steps back by checking the previous Stepper, which routes through Stepper_OnChecked. The
    /// button ignores clicks for 500 ms so a double click cannot skip two steps.
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the re-enable and dispose go
    /// through Dispatcher.Invoke.
    /// </summary>
    private void BtnBack_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Event("Button Back is OnClick");

        if (_currentStepIndex <= 0)
        {
            return;
        }

        var previousStepIndex = _currentStepIndex - 1;

        if (GrdSteppers.Children[previousStepIndex] is not Stepper previousStepper)
        {
            return;
        }

        BtnBack.IsHitTestVisible = false;

        var clickTimer = new System.Timers.Timer(500);
        clickTimer.Elapsed += (_, _) =>
        {
            Dispatcher.Invoke(() =>
            {
                BtnBack.IsHitTestVisible = true;
                clickTimer.Dispose();
            });
        };
        clickTimer.Start();

        previousStepper.Check();
    }

    /// <summary>
    /// Moves the wizard forward. It checks the step index range, then runs ValidateCurrentStep. On
    /// step 0 it handles students that were never imported, and on the last step it confirms and
    /// starts the import. Otherwise it checks the next Stepper behind the same 500 ms click guard
    /// used by Back.
    /// </summary>
    private void BtnNext_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Event("Button Next is OnClick");

        if (_currentStepIndex > GrdSteppers.Children.Count - 1 || _currentStepIndex < 0)
        {
            return;
        }

        if (!ValidateCurrentStep())
        {
            return;
        }

        // A student counts as not imported when ImportedOn is null or DateTime.MinValue.
        if (_currentStepIndex == 0 && _selectedStudents.Any(s => s.ImportedOn is null || s.ImportedOn.Value == DateTime.MinValue))
        {
            var notImportedStudents = _selectedStudents.Where(s => s.ImportedOn is null || s.ImportedOn.Value == DateTime.MinValue).ToList();
            var importDataWarningDialog = new ImportDataWarningDialog(notImportedStudents);
            importDataWarningDialog.ShowModal();

            // A null result means the dialog was closed without a choice, so later steps are
            // locked and the wizard stays on step 0.
            if (importDataWarningDialog.CanGoToNextStep is null)
            {
                StpGroupsMatching.Disable();
                StpImport.Disable();
                return;
            }

            // True drops the not-imported students from the selection and continues with the rest.
            // False sends the user to the import page instead, passing the form id and those
            // students' GalroLin ids through Session.
            if (importDataWarningDialog.CanGoToNextStep.ToBoolean())
            {
                foreach (var student in notImportedStudents)
                {
                    GrdvStudents.SelectedItems.Remove(student);
                }

                // If every selected student was removed, the wizard stays on step 0 with a
                // warning.
                if (GrdvStudents.SelectedItems.IsEmpty())
                {
                    SnbAddStudentsToGroups.ShowMessage("Select at least one applicant to continue", SharedEnums.MessageType.Warning);
                    return;
                }

                // Execution falls through to the normal step advance below.
                SnbAddStudentsToGroups.ShowMessage("Auto remove not yet imported applicants from selected list", SharedEnums.MessageType.Info);
            }
            else
            {
                Session.SelectedApplicationFormId = _currentFormId;
                Session.SelectedStudentIds.Clear();

                // Students with a blank GalroLinId are left out of the ids handed to the import
                // page.
                var notImportedStudentIds = notImportedStudents
                    .Where(s => s.GalroLinId.IsNotNullOrWhiteSpace())
                    .Select(s => s.GalroLinId)
                    .ToList();
                Session.SelectedStudentIds.AddRange(notImportedStudentIds);

                var navigationItems = App.MainWindow.NvSidebar.Items.Cast<RadNavigationViewItem>().ToList();
                // The target sidebar item is found by its displayed text, read either from Content
                // itself or from the first TextBlock inside it.
                App.MainWindow.NvSidebar.SelectedItem = navigationItems.FirstOrDefault(i =>
                {
                    if (i.Content is not DependencyObject content)
                    {
                        return false;
                    }

                    var textBlock = content as TextBlock ?? content.FindChildByType<TextBlock>();

                    return textBlock?.Text == "Import Applications";
                });

                return;
            }
        }

        // On the last step, Next asks for confirmation and starts AddStudentsToGroups instead of
        // moving to another step.
        if (_currentStepIndex == GrdSteppers.Children.Count - 1)
        {
            var confirmDialog = new ConfirmDialog("Do you want to add students to matched groups?", "Confirm", "IMPORT", "", false);
            confirmDialog.ShowModal();

            if (!confirmDialog.GetResult().ToBoolean())
            {
                e.Handled = true;
                return;
            }

            AddStudentsToGroups();
            return;
        }

        var nextStepIndex = _currentStepIndex + 1;

        if (GrdSteppers.Children[nextStepIndex] is not Stepper nextStepper)
        {
            return;
        }

        BtnNext.IsHitTestVisible = false;

        var clickTimer = new System.Timers.Timer(500);
        clickTimer.Elapsed += (_, _) =>
        {
            Dispatcher.Invoke(() =>
            {
                BtnNext.IsHitTestVisible = true;
                clickTimer.Dispose();
            });
        };
        clickTimer.Start();

        nextStepper.Check();
    }

    /// <summary>
    /// The button's Tag holds the grid to clear. For the registration groups grid, the YearGroup
    /// distinct filter is first rebuilt from the year groups selected in LsbYearGroups.
    /// Notifications are suspended around the change so the grid refilters once on
    /// ResumeNotifications. The search box text is cleared last.
    /// </summary>
    private void BtnClearGridViewFilter_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        if (button.Tag is not RadGridView gridView)
        {
            return;
        }

        Log.Event("Button ClearGridViewFilter '" + gridView.Name + "' is OnClick");

        if (gridView.Name == GrdvRegistrationGroups.Name)
        {
            SpnYearGroupInstruction.Hide();
            BdrRegistrationGroupsOverlay.Show();

            var yearGroupFilterDescriptor = GrdvRegistrationGroups.Columns["YearGroup"].ColumnFilterDescriptor;
            yearGroupFilterDescriptor.SuspendNotifications();
            yearGroupFilterDescriptor.DistinctFilter.Clear();

            if (LsbYearGroups.SelectedItems.Cast<SimsYearGroup>().Any())
            {
                foreach (var selectedItem in LsbYearGroups.SelectedItems)
                {
                    if (selectedItem is SimsYearGroup yearGroup)
                    {
                        yearGroupFilterDescriptor.DistinctFilter.AddDistinctValue(yearGroup.Description);
                    }
                }
            }

            yearGroupFilterDescriptor.ResumeNotifications();
            UpdateTotalContent(GrdvStudents, GrdvStudents.Items.Count.ToString());

            BdrRegistrationGroupsOverlay.Hide();
            SpnYearGroupInstruction.Show();
        }

        gridView.OnClearFilters();
        UpdateNotFoundOverlay(gridView);

        var watermarkTextBox = gridView.FindChildByType<GridViewSearchPanel>()?.FindChildByType<RadWatermarkTextBox>();

        if (watermarkTextBox is null)
        {
            return;
        }

        watermarkTextBox.Text = string.Empty;
    }

    /// <summary>
    /// Checking the stepper routes through Stepper_OnChecked, just as the Back and Next buttons do.
    /// </summary>
    private void BtnGoToStudentsStep_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Event("Button GoToStudentsStep is OnClick");
        StpForms.Check();
    }

    private void BtnGoToGroupsStep_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Event("Button GoToGroupsStep is OnClick");
        StpGroupsMatching.Check();
    }

    /// <summary>
    /// Loads students and groups for the newly selected form. It resets the page, asks the view
    /// model for the form and its id, and handles the cases of no selection and blank id. It then
    /// loads data on the thread pool and finally marks the app as in progress and names the form in
    /// the snackbar.
    /// </summary>
    private async void LsbForms_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Log.Event("ListBox Forms is OnSelectionChanged");

        App.MainWindow.OvcLoading.ShowLoading("Loading application form data");
        BdrFormOverlay.Show();
        BdrStudentOverlay.Show();
        await ThreadHelpers.Sleep();

        // The index is read once and used for every view model lookup and for the final message.
        var selectedIndex = LsbForms.SelectedIndex;
        ResetPageStatus();
        BdrMainOverlay.Hide();
        SpnNoApplicationFormData.Hide();
        SpnInvalidApplicationFormData.Hide();
        SpnNoStudentData.Hide();

        var currentForm = AddStudentsToGroupsViewModel.UpdateApplicationForm(selectedIndex);
        _currentFormId = AddStudentsToGroupsViewModel.GetApplicationFormId(selectedIndex);

        // Index -1 comes from programmatic clears such as Refresh, and it leaves an empty student
        // list.
        if (selectedIndex < 0)
        {
            AddStudentsToGroupsViewModel.Students = new ObservableCollection<Student>();
            App.MainWindow.OvcLoading.HideLoading();
            BdrStudentOverlay.Hide();
            return;
        }

        if (_currentFormId.IsNullOrWhiteSpace())
        {
            SpnInvalidApplicationFormData.Show();
            App.MainWindow.OvcLoading.ShowLoading("Loading application form data", SharedEnums.MessageType.Error);
            new ErrorDialog("The application form you chose has an invalid ID.\r\nPlease contact the support team and try again!", "ERROR", "CLOSE", "", "", false).ShowModal();
            BdrFormOverlay.Hide();
            BdrStudentOverlay.Hide();
            App.MainWindow.OvcLoading.HideLoading();
            return;
        }

        SpnInstructions.Hide();
        await ThreadHelpers.Sleep(300.Milliseconds());

        UpdateAllFieldsUI(BdrAllStudents, false);
        GrdvStudents.OnClearFilters();
        GrdvStudents.SelectedItem = null;
        GrdvStudents.ScrollIndexIntoView(0);
        GrdvRegistrationGroups.ScrollIndexIntoView(0);
        GrdvStudents.ClearSelectedItems();
        _selectingSimsRegistrationGroup = null;
        _selectedStudents = new();

        await Task.Run(() =>
        {
            // The GalroLin group list is built from the RegistrationGroups of every application
            // form, not only the selected one.
            AddStudentsToGroupsViewModel.GalroLinRegistrationGroups = AddStudentsToGroupsViewModel.ApplicationForms.SelectMany(y => y.RegistrationGroups).ToList();
            AddStudentsToGroupsViewModel.LoadStudents(currentForm, Enums.StudentApiCategory.AddStudentsToGroups, currentForm.EnrolledStudentsInGroups);
            AddStudentsToGroupsViewModel.LoadGalroLinGroups();

            if (AddStudentsToGroupsViewModel.Students.IsEmpty())
            {
                // This sleep runs on the thread pool inside Task.Run, so it does not block the UI.
                Thread.Sleep(500.Milliseconds());
                Dispatcher.Invoke(() =>
                {
                    SpnNoStudentData.Show();
                    BdrFormOverlay.Show();
                    App.MainWindow.OvcLoading.HideLoading();
                    BdrStudentOverlay.Hide();
                });

                // This return only leaves the background lambda; the steps after the await still
                // run for the empty form.
                return;
            }

            Dispatcher.Invoke(() =>
            {
                SpnInstructions.Hide();
                BdrStudentOverlay.Hide();

                if (AddStudentsToGroupsViewModel.Students.IsEmpty())
                {
                    SpnNoStudentData.Show();
                    BdrFormOverlay.Show();
                }
                else
                {
                    SpnNoStudentData.Hide();
                    BdrFormOverlay.Hide();
                }

                BtnNext.IsEnabled = GrdvStudents.PersistentSelectedItems().Any();
            });
        });

        // When a refresh is in progress, reaching this point ends it here with the success
        // notification.
        if (_isRefreshing)
        {
            _isRefreshing = false;
            BdrMainOverlay.Hide();
            NotificationHelpers.ShowNotification("Add Students To Groups", "Refresh successfully");
        }

        await ThreadHelpers.Sleep(300.Milliseconds());
        App.MainWindow.OvcLoading.HideLoading();
        BdrStudentOverlay.Hide();

        App.MainWindow.IsInProgress = true;
        // Indexing ApplicationForms by the list's selected index relies on the list being bound to
        // that same collection, as Refresh and the view model binding arrange.
        SnbAddStudentsToGroups.ShowMessage("Selected application form: " + AddStudentsToGroupsViewModel.ApplicationForms[selectedIndex].Name, SharedEnums.MessageType.Info);
    }

    /// <summary>
    /// Handles clicks on the forms list before the ListBox does. The clicked form is found in the
    /// view model by GalroLinId. Clicking the current form, or a form not in the collection, is
    /// swallowed. Leaving a form that has students asks for confirmation first, and the new index
    /// is then set directly.
    /// </summary>
    private void LsbForms_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Log.Event("ListBox Forms is OnPreviewMouseLeftButtonDown");

        if (e.OriginalSource is not FrameworkElement clickedElement)
        {
            return;
        }

        if (clickedElement.DataContext is not ApplicationForm selectingApplicationForm)
        {
            return;
        }

        var applicationForm = AddStudentsToGroupsViewModel.ApplicationForms.FirstOrDefault(af => af.GalroLinId == selectingApplicationForm.GalroLinId);
        var applicationFormIndex = AddStudentsToGroupsViewModel.ApplicationForms.IndexOf(applicationForm);

        if (applicationFormIndex < 0 || applicationFormIndex == LsbForms.SelectedIndex)
        {
            e.Handled = true;
            return;
        }

        // While the no-student panel is visible, the current form has nothing to lose, so no
        // confirmation is asked.
        if (LsbForms.SelectedIndex >= 0 && !SpnNoStudentData.Visibility.ToBoolean())
        {
            var confirmDialog = new ConfirmDialog("Do you want to select another application form?", "Confirm", "Confirm", "", false);
            confirmDialog.ShowModal();

            if (!confirmDialog.GetResult().ToBoolean())
            {
                e.Handled = true;
                return;
            }
        }

        LsbForms.SelectedIndex = applicationFormIndex;
    }

    /// <summary>
    /// Blocks deselecting a year group that still owns a matched registration group. Year groups
    /// and matches are linked when YearGroupName equals Description. Only clicks on an already
    /// selected year group are checked, since only those would deselect it.
    /// </summary>
    private void LsbYearGroups_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Log.Event("ListBox YearGroups is OnPreviewMouseLeftButtonDown");

        if (e.OriginalSource is not FrameworkElement clickedElement)
        {
            return;
        }

        SimsYearGroup? selectingYearGroup = null;

        // The click may land inside the item's check box, whose visual parts carry no year group,
        // so the DataContext of the enclosing CheckBox is used instead.
        if (clickedElement.DataContext is SimsYearGroup yearGroup)
        {
            selectingYearGroup = yearGroup;
        }
        else if (clickedElement.ParentOfType<CheckBox>()?.DataContext is SimsYearGroup checkBoxYearGroup)
        {
            selectingYearGroup = checkBoxYearGroup;
        }

        if (selectingYearGroup is null)
        {
            return;
        }

        if (!LsbYearGroups.SelectedItems.Cast<SimsYearGroup>().ToList().Contains(selectingYearGroup))
        {
            return;
        }

        if (AddStudentsToGroupsViewModel.MatchingGroups.Where(g => g.YearGroupName == selectingYearGroup.Description).Any(g => g.IsMatched))
        {
            SnbAddStudentsToGroups.ShowMessage("You cannot remove this because a group has been selected below from this year group.", SharedEnums.MessageType.Error);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Filters the registration groups grid to the chosen year groups. The YearGroup column's
    /// distinct filter is rebuilt from the Description of each selected SimsYearGroup, so only rows
    /// with one of those values stay visible. With nothing selected, Next and the matching buttons
    /// are hidden behind the overlay.
    /// </summary>
    private async void LsbYearGroups_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedYearGroups = LsbYearGroups.SelectedItems.Cast<SimsYearGroup>().ToList();

        if (_selectedYearGroups.IsEmpty())
        {
            BtnNext.Disable();
            SpnGroupMatchingButtons.Hide();
            BdrRegistrationGroupsOverlay.Show();
        }
        else
        {
            App.MainWindow.OvcLoading.ShowLoading("Loading student data of the selected Year " + (_selectedYearGroups.Count > 1 ? "groups" : "group"));
        }

        // The "all" box is checked only when every item is selected; for example, 5 of 6 leaves it
        // unchecked.
        ChkAllYearGroups.IsChecked = LsbYearGroups.SelectedItems.Count == LsbYearGroups.Items.Count;
        await ThreadHelpers.Sleep();

        var yearGroupColumn = GrdvRegistrationGroups.Columns["YearGroup"];

        if (yearGroupColumn is null)
        {
            BtnNext.Disable();
            App.MainWindow.OvcLoading.HideLoading();
            return;
        }

        var yearGroupFilterDescriptor = yearGroupColumn.ColumnFilterDescriptor;
        yearGroupFilterDescriptor.SuspendNotifications();
        yearGroupFilterDescriptor.DistinctFilter.Clear();

        if (LsbYearGroups.SelectedItems.Cast<SimsYearGroup>().Any())
        {
            foreach (var selectedItem in LsbYearGroups.SelectedItems)
            {
                if (selectedItem is SimsYearGroup yearGroup)
                {
                    yearGroupFilterDescriptor.DistinctFilter.AddDistinctValue(yearGroup.Description);
                }
            }
        }

        yearGroupFilterDescriptor.ResumeNotifications();
        UpdateTotalContent(GrdvRegistrationGroups, GrdvRegistrationGroups.Items.Count.ToString());

        if (_selectedYearGroups.Any())
        {
            BtnNext.Enable();
            SpnGroupMatchingButtons.Show();
            BdrRegistrationGroupsOverlay.Hide();
        }

        // With no form selected or a refresh in progress, the loading overlay is left for the
        // other flows to hide.
        if (_currentFormId.IsNullOrWhiteSpace() || _isRefreshing)
        {
            return;
        }

        App.MainWindow.OvcLoading.HideLoading();
    }

    /// <summary>
    /// Turns the vertical wheel into horizontal scrolling, two lines per notch. A negative Delta,
    /// meaning the wheel moves down, scrolls right.
    /// </summary>
    private void LsbYearGroups_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var scrollViewer = LsbYearGroups.FindChildByType<ScrollViewer>();

        if (scrollViewer is null)
        {
            return;
        }

        if (e.Delta < 0)
        {
            scrollViewer.LineRight();
            scrollViewer.LineRight();
            return;
        }

        scrollViewer.LineLeft();
        scrollViewer.LineLeft();
    }

    /// <summary>
    /// A click on a student row's link border opens that student externally. The event is marked
    /// handled only when nothing was opened, so a handled click does not reach the row.
    /// </summary>
    private void BdrViewStudentOnGalroLin_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border)
        {
            e.Handled = true;
            return;
        }

        Log.Event("Border ViewStudentOnGalroLin is OnClick");

        var clickedRow = border.ParentOfType<GridViewRow>();

        if (clickedRow is null)
        {
            e.Handled = true;
            return;
        }

        if (!ViewOnGalroLin(clickedRow))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Toggles the grid named in the border's Tag between fully selected and nothing selected, by
    /// setting SelectedItem to null or calling SelectAll. The label, counter and message then
    /// report the resulting state.
    /// </summary>
    private void BdrSelectAllRows_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }

        App.HideSnackBars();

        if (border.Tag is not RadGridView gridView)
        {
            return;
        }

        var isSelectAll = gridView.IsSelectAll();
        Log.Event($"Border SelectAllRows is OnPreviewMouseDown of GridView: '{gridView.Name}' with status: '{isSelectAll}'");

        if (isSelectAll)
        {
            gridView.SelectedItem = null;
        }
        else
        {
            gridView.SelectAll();
        }

        UpdateAllFieldsUI(border, gridView.IsSelectAll());
        UpdateSelectedContent(gridView);

        var selectionStatus = gridView.IsSelectAll() ? "Selected" : "Deselected";
        SnbAddStudentsToGroups.ShowMessage(selectionStatus + " all applicants", SharedEnums.MessageType.Info);
    }

    /// <summary>
    /// Asks the view model to match groups automatically for _selectedYearGroups on the thread
    /// pool, then reports the number of matches. A nonzero result clears the name-warning
    /// confirmation so the new matches are checked again. The finally block refreshes the matched
    /// counter and chart whether matching succeeded or threw.
    /// </summary>
    private async void BdrAutoMatching_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var matches = 0;

        try
        {
            Log.Event("Border AutoMatching is OnPreviewMouseDown");

            App.MainWindow.OvcLoading.ShowLoading("Auto matching groups");
            await ThreadHelpers.Sleep(500.Milliseconds());
            // The lambda writes the captured local, and the await makes the value visible before
            // it is read below.
            await Task.Run(() => matches = AddStudentsToGroupsViewModel.AutoMatchingGroups(_selectedYearGroups));
            await ThreadHelpers.Sleep(500.Milliseconds());

            if (matches == 0)
            {
                SnbAddStudentsToGroups.ShowMessage("There is no matching group!", SharedEnums.MessageType.Warning);
            }
            else
            {
                SnbAddStudentsToGroups.ShowMessage("Automatically match groups successfully!", SharedEnums.MessageType.Success);
                _isWarningConfirm = false;
            }

            App.MainWindow.OvcLoading.HideLoading();
        }
        catch (Exception exception)
        {
            Log.Event("Cannot do auto matching groups", exception, SharedEnums.LogLevel.Error);
            SnbAddStudentsToGroups.ShowMessage("Cannot automatically match groups!", SharedEnums.MessageType.Error);
            App.MainWindow.OvcLoading.HideLoading();
        }
        finally
        {
            UpdateSelectedContent(GrdvRegistrationGroups, AddStudentsToGroupsViewModel.MatchingGroups.Count(g => g.IsMatched).ToString(), "Matched: ");
            UpdateGroupsSummary();
        }
    }

    /// <summary>
    /// Clears every match in the view model, then blanks the combo boxes of the registration group
    /// rows currently in the visual tree. The finally block always locks the import step and
    /// rebuilds the chart, even when there was nothing to clear.
    /// </summary>
    private async void BdrRemoveAllMatchedGroups_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            Log.Event("Border RemoveAllMatchedGroups is OnPreviewMouseDown");

            if (AddStudentsToGroupsViewModel.MatchingGroups.Any(g => g.IsMatched))
            {
                App.MainWindow.OvcLoading.ShowLoading("Remove all matched groups");
                await ThreadHelpers.Sleep(500.Milliseconds());

                AddStudentsToGroupsViewModel.ClearAllMatchingGroups();
                UpdateSelectedContent(GrdvRegistrationGroups, 0.ToString(), "Matched: ");
                _isWarningConfirm = false;

                // Only rows that exist in the visual tree are found here, so the combo boxes are
                // reset only for those rows.
                var registrationGroupRows = GrdvRegistrationGroups.ChildrenOfType<GridViewRow>()
                    .Where(r => r.DataContext is SimsRegistrationGroup)
                    .ToList();

                if (registrationGroupRows.IsEmpty())
                {
                    App.MainWindow.OvcLoading.HideLoading();
                    return;
                }

                foreach (var registrationGroupRow in registrationGroupRows)
                {
                    var galroLinGroupCell = registrationGroupRow.Cells.FirstOrDefault(c => c.Column.UniqueName == "GalroLinGroup");
                    var cboGalroLinGroups = galroLinGroupCell?.FindChildByType<RadComboBox>();

                    if (cboGalroLinGroups is not null)
                    {
                        cboGalroLinGroups.SelectedIndex = -1;
                    }
                }

                await ThreadHelpers.Sleep(500.Milliseconds());
                SnbAddStudentsToGroups.ShowMessage("Remove all matched groups successfully!", SharedEnums.MessageType.Info);
                App.MainWindow.OvcLoading.HideLoading();
                return;
            }

            SnbAddStudentsToGroups.ShowMessage("There is no matched groups", SharedEnums.MessageType.Warning);
        }
        catch (Exception exception)
        {
            Log.Event("Cannot clear all selected groups", exception, SharedEnums.LogLevel.Error);
            SnbAddStudentsToGroups.ShowMessage("Cannot clear all matched groups!", SharedEnums.MessageType.Error);
        }
        finally
        {
            StpImport.Disable();
            UpdateGroupsSummary();
        }
    }

    /// <summary>
    /// A click in a registration group's cell first checks whether it landed on a remove icon. The
    /// icon is recognised by the "IcoRemoveButton" tag on the element or its RadButton, and that
    /// group is removed from the row's match. The cell is then put into edit mode and its drop-down
    /// is opened after 100 ms.
    /// </summary>
    private async void BdrGalroLinGroups_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }

        Log.Event("Border GalroLinGroups is OnPreviewMouseDown");

        var cell = border.ParentOfType<GridViewCell>();

        if (cell is null)
        {
            return;
        }

        try
        {
            // The inner try means a failed removal is logged and the drop-down still opens.
            try
            {
                if (e.OriginalSource is FrameworkElement originalElement)
                {
                    var removeButton = originalElement.FindParentByType<RadButton>();

                    if (removeButton?.Tag?.ToString() == "IcoRemoveButton" || originalElement.Tag?.ToString() == "IcoRemoveButton")
                    {
                        if (cell.DataContext is SimsRegistrationGroup registrationGroup && removeButton?.DataContext is GalroLinRegistrationGroup galroLinGroup)
                        {
                            AddStudentsToGroupsViewModel.RemoveMatchedGroup(registrationGroup, galroLinGroup);
                            UpdateSelectedContent(GrdvRegistrationGroups, AddStudentsToGroupsViewModel.MatchingGroups.Count(g => g.IsMatched).ToString(), "Matched: ");

                            // When the last match is removed, this return skips opening the editor
                            // and skips rebuilding the chart.
                            if (AddStudentsToGroupsViewModel.MatchingGroups.All(g => !g.IsMatched))
                            {
                                StpImport.Disable();
                                return;
                            }

                            if (_isThirdStepLoaded)
                            {
                                StpImport.Enable();
                            }

                            UpdateGroupsSummary();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Event("Cannot remove matched Admissions+ group", exception, SharedEnums.LogLevel.Error);
            }

            cell.BeginEdit();

            var editingElement = cell.GetEditingElement() as FrameworkElement;
            var cboGalroLinGroups = editingElement.FindChildByType<RadMultiColumnComboBox>();

            if (cboGalroLinGroups is null)
            {
                return;
            }

            await ThreadHelpers.Sleep(100.Milliseconds());
            cboGalroLinGroups.OpenDropDown();
        }
        catch (Exception exception)
        {
            Log.Event("Cannot open ComboBox GalroLinGroups", exception, SharedEnums.LogLevel.Error);
        }
    }

    /// <summary>
    /// Each group combo box records its row as the group being edited. After 100 ms, once its
    /// drop-down grid exists, it hooks the duplicate check onto that grid's SelectionChanging.
    /// </summary>
    private async void CboGalroLinGroups_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not RadMultiColumnComboBox cboGalroLinGroups)
        {
            return;
        }

        if (cboGalroLinGroups.DataContext is SimsRegistrationGroup registrationGroup)
        {
            _selectingSimsRegistrationGroup = registrationGroup;
        }

        await ThreadHelpers.Sleep(100.Milliseconds());

        if (cboGalroLinGroups.DropDownContentManager?.DropDownElement is RadGridView galroLinGroupsGridView)
        {
            galroLinGroupsGridView.SelectionChanging += GrdvGalroLinGroups_OnSelectionChanging;
        }
    }

    /// <summary>
    /// Stores the combo box's chosen GalroLin groups as the row's match, then refreshes the matched
    /// counter. The import stepper is locked when no match remains and unlocked when the step has
    /// already been visited. The finally block always clears the name-warning confirmation.
    /// </summary>
    private void CboGalroLinGroups_OnSelectionChanged(object sender, SelectionChangeEventArgs e)
    {
        if (sender is not RadMultiColumnComboBox cboGalroLinGroups)
        {
            return;
        }

        Log.Event("ComboBox GalroLinGroups is on OnSelectionChanged");

        if (cboGalroLinGroups.DataContext is not SimsRegistrationGroup registrationGroup)
        {
            return;
        }

        try
        {
            var selectedGalroLinGroups = cboGalroLinGroups.SelectedItems.Cast<GalroLinRegistrationGroup>().ToList();
            AddStudentsToGroupsViewModel.UpdateMatchingGroup(registrationGroup, selectedGalroLinGroups);
            UpdateSelectedContent(GrdvRegistrationGroups, AddStudentsToGroupsViewModel.MatchingGroups.Count(g => g.IsMatched).ToString(), "Matched: ");

            // This early return skips the chart rebuild, but the finally block below still runs.
            if (AddStudentsToGroupsViewModel.MatchingGroups.All(g => !g.IsMatched))
            {
                StpImport.Disable();
                return;
            }

            if (_isThirdStepLoaded)
            {
                StpImport.Enable();
            }

            UpdateGroupsSummary();
        }
        catch (Exception exception)
        {
            Log.Event("Cannot update matched A+ group", exception, SharedEnums.LogLevel.Error);
        }
        finally
        {
            _isWarningConfirm = false;
        }
    }

    /// <summary>
    /// Remembers the right-clicked student row and tints it while the menu is open. A selected row
    /// is tinted through SelectedBackground and an unselected row through Background, since a
    /// selected row shows its selected brush. For targets that are not Student rows, the event is
    /// marked handled and the menu is not shown.
    /// </summary>
    private void CmnStudents_OnOpening(object sender, RadRoutedEventArgs e)
    {
        Log.Event("Menu Students is OnOpening");

        _rightClickedRow = null;

        if (sender is not RadContextMenu contextMenu)
        {
            e.Handled = true;
            return;
        }

        var clickedRow = contextMenu.GetClickedElement<GridViewRow>();

        if (clickedRow is null)
        {
            e.Handled = true;
            return;
        }

        if (clickedRow.DataContext is not Student student)
        {
            e.Handled = true;
            return;
        }

        _rightClickedRow = clickedRow;
        _isRightClickedRowSelected = GrdvStudents.PersistentSelectedItems().Contains(student);

        if (_isRightClickedRowSelected)
        {
            _rightClickedRow.SelectedBackground = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
            return;
        }

        _rightClickedRow.Background = SharedConstants.COLOR_GRID_VIEW_ROW_RIGHT_CLICK;
    }

    /// <summary>
    /// Puts white back on whichever brush property the opening handler changed.
    /// </summary>
    private void CmnStudents_OnClosed(object sender, RoutedEventArgs e)
    {
        Log.Event("Menu Students is OnClosed");

        if (_rightClickedRow is null)
        {
            return;
        }

        if (_isRightClickedRowSelected)
        {
            _rightClickedRow.SelectedBackground = SharedConstants.COLOR_WHITE;
            return;
        }

        _rightClickedRow.Background = SharedConstants.COLOR_WHITE;
    }

    private void CmniViewStudentDetail_OnClick(object sender, RadRoutedEventArgs e)
    {
        Log.Event("MenuItem ViewStudentDetail is OnClick");

        if ((sender as FrameworkElement)?.Parent is not RadContextMenu contextMenu)
        {
            e.Handled = true;
            return;
        }

        var clickedRow = contextMenu.GetClickedElement<GridViewRow>();

        if (clickedRow is null)
        {
            e.Handled = true;
            return;
        }

        if (clickedRow.DataContext is not Student)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Opens the right-clicked student's page under Session.SchoolApiUrl; an opening failure is
    /// only logged.
    /// </summary>
    private void CmniViewStudentOnGalroLin_OnClick(object sender, RadRoutedEventArgs e)
    {
        Log.Event("MenuItem ViewStudentOnGalroLin is OnClick");

        if ((sender as FrameworkElement)?.Parent is not RadContextMenu contextMenu)
        {
            e.Handled = true;
            return;
        }

        var clickedRow = contextMenu.GetClickedElement<GridViewRow>();

        if (clickedRow is null)
        {
            e.Handled = true;
            return;
        }

        if (clickedRow.DataContext is not Student student)
        {
            e.Handled = true;
            return;
        }

        try
        {
            WindowHelpers.OpenWithShell(Session.SchoolApiUrl + "students/" + student.GalroLinId);
        }
        catch (Exception exception)
        {
            Log.Event("Cannot view student " + student.LegalForename + " " + student.LegalSurname + " on Admissions+", exception, SharedEnums.LogLevel.Error);
        }
    }

    /// <summary>
    /// Runs once: the timer is stopped and dropped so LoadData is not called again on later ticks.
    /// If stopping throws, a new timer is armed, and LoadData below still runs this time.
    /// </summary>
    private void LoadingTimer_OnTick(object sender, EventArgs e)
    {
        try
        {
            _loadingTimer.Stop();
            _loadingTimer = null;
        }
        catch (Exception exception)
        {
            Log.Event("Loading timer crashed. Try to initialize again", exception, SharedEnums.LogLevel.Error);
            InitTimers();
        }

        LoadData();
    }

    /// <summary>
    /// The sender's position in GrdSteppers is the step index. AnimateSteppers must run first
    /// because it updates _currentStepIndex, which ShowStepperContent reads.
    /// </summary>
    private void Stepper_OnChecked(object sender, RoutedEventArgs e)
    {
        var stepIndex = GrdSteppers.Children.IndexOf((Stepper)sender);

        Log.Event($"Stepper Checked with index {stepIndex}");

        AnimateSteppers(stepIndex);
        ShowStepperContent();
    }

    /// <summary>
    /// Loads SIMS year groups for the chosen academic year. A view model error either restarts the
    /// app or shows a retry dialog and clears the form selection. Otherwise it re-selects every
    /// year group that still has a matched registration group.
    /// </summary>
    private async void CboAcademicYears_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        App.MainWindow.OvcLoading.ShowLoading("Loading SIMS year group data");
        await ThreadHelpers.Sleep();

        var selectedAcademicYear = CboiCurrentAcademicYear.IsSelected ?
            AddStudentsToGroupsViewModel.CurrentAcademicYear :
            AddStudentsToGroupsViewModel.NextAcademicYear;

        if (CboAcademicYears.SelectedItem is not null)
        {
            BdrYearGroupsOverlay.Hide();
            TxblInstruction.Text = "Great! I’ve loaded the Year Groups from SIMS.\nNow, please pick the Year Group(s) where I should look.";
        }
        else
        {
            BdrYearGroupsOverlay.Show();
            TxblInstruction.Text = "Hi! Please start by selecting the SIMS Academic Year.\nOnce you do, I’ll fetch the available Year Groups for you to choose from.";
        }

        AddStudentsToGroupsViewModel.LoadSimsYearGroupData(selectedAcademicYear);

        // A nonempty ErrorMessage after the load marks the load as failed.
        if (AddStudentsToGroupsViewModel.ErrorMessage.IsNotNullOrWhiteSpace())
        {
            Dispatcher.Invoke(() =>
            {
                if (AddStudentsToGroupsViewModel.NeedRestartApp)
                {
                    new ErrorDialog("I'm having a little trouble connecting to your SIMS Database." + Environment.NewLine + "Please restart the A+ SIMS App and try again", "ERROR", "RESTART APP", "", "", true).ShowModal();
                    App.Restart();
                    return;
                }

                new ErrorDialog(AddStudentsToGroupsViewModel.ErrorMessage, "ERROR", "TRY AGAIN", "", "", true).ShowModal();
                LsbForms.SelectedIndex = -1;
                SpnInstructions.Show();
            });

            App.MainWindow.OvcLoading.HideLoading();
            return;
        }

        Thread.Sleep(500.Milliseconds());
        Dispatcher.Invoke(() =>
        {
            try
            {
                var matchedRegistrationGroups = AddStudentsToGroupsViewModel.MatchingGroups.Where(g => g.IsMatched).ToList();
                var matchedYearGroups = AddStudentsToGroupsViewModel.SimsYearGroups
                    .Where(g => matchedRegistrationGroups.Any(rg => rg.YearGroupName == g.Description))
                    .ToList();

                // Selection is set on the generated ListBoxItem at each index. A container that
                // has not been generated makes the cast or access throw, which the catch logs.
                for (var index = 0; index < AddStudentsToGroupsViewModel.SimsYearGroups.Count; index++)
                {
                    var yearGroup = AddStudentsToGroupsViewModel.SimsYearGroups[index];

                    if (matchedYearGroups.Contains(yearGroup))
                    {
                        ((ListBoxItem)LsbYearGroups.ItemContainerGenerator.ContainerFromIndex(index)).IsSelected = true;
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Event("Cannot set selected YearGroup properly", exception, SharedEnums.LogLevel.Error);
            }
        });

        App.MainWindow.OvcLoading.HideLoading();
    }

    /// <summary>
    /// Plays the students chart animation once per summary rebuild, because the selection handler
    /// clears the flag each time.
    /// </summary>
    private void CrtStudentsSummary_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!_isStudentsChartAnimated)
        {
            CrtsStudentsSummary.PlaySeriesAnimation();
            _isStudentsChartAnimated = true;
        }
    }

    /// <summary>
    /// Same pattern for the groups chart, whose flag UpdateGroupsSummary clears.
    /// </summary>
    private void CrtGroupsSummary_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!_isRegistrationGroupsChartAnimated)
        {
            CrtsGroupsSummary.PlaySeriesAnimation();
            _isRegistrationGroupsChartAnimated = true;
        }
    }

    /// <summary>
    /// Turns wheel movement over the groups scroll viewer into horizontal scrolling, two lines per
    /// notch, right for a negative Delta.
    /// </summary>
    private void ScvGalroLinGroups_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        try
        {
            if (e.Delta < 0)
            {
                scrollViewer.LineRight();
                scrollViewer.LineRight();
            }
            else
            {
                scrollViewer.LineLeft();
                scrollViewer.LineLeft();
            }
        }
        catch (Exception exception)
        {
            Log.Event("Cannot disable horizontal scroll event & emit vertical scroll event", exception, SharedEnums.LogLevel.Error);
        }
    }

    /// <summary>
    /// Focusing a group cell's text box opens the same editor and drop-down as a click on the
    /// cell's border.
    /// </summary>
    private async void TxtGalroLinGroups_OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not RadWatermarkTextBox watermarkTextBox)
        {
            return;
        }

        var cell = watermarkTextBox.ParentOfType<GridViewCell>();

        if (cell is null)
        {
            return;
        }

        try
        {
            cell.BeginEdit();

            var editingElement = cell.GetEditingElement() as FrameworkElement;
            var cboGalroLinGroups = editingElement.FindChildByType<RadMultiColumnComboBox>();

            if (cboGalroLinGroups is null)
            {
                return;
            }

            await ThreadHelpers.Sleep(100.Milliseconds());
            cboGalroLinGroups.OpenDropDown();
        }
        catch (Exception exception)
        {
            Log.Event("Cannot open ComboBox GalroLinGroups ", exception, SharedEnums.LogLevel.Error);
        }
    }

    /// <summary>
    /// Opens the same help link that ValidateApplicationForms offers in its error dialog.
    /// </summary>
    private void TxblNoApplicationFormHelpUrl_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Log.Event("TextBlock NoApplicationFormHelpUrl is OnPreviewMouseLeftButtonDown");

        try
        {
            WindowHelpers.OpenWithShell("https://www.loom.com/share/c9910df41c004da9a22145eb608490dc");
        }
        catch (Exception exception)
        {
            Log.Event("Cannot open HelpUrl :https://www.loom.com/share/c9910df41c004da9a22145eb608490dc", exception, SharedEnums.LogLevel.Error);
        }
    }

    /// <summary>
    /// Checking the box selects every year group. Unchecking it deselects only the year groups with
    /// no matched registration group. For example, with A, B and C selected and a match in B, only
    /// B stays selected.
    /// </summary>
    private void ChkAllYearGroups_OnClick(object sender, RoutedEventArgs e)
    {
        Log.Event("CheckBox AllYearGroups is OnClick");

        if (ChkAllYearGroups.IsChecked.ToBoolean())
        {
            LsbYearGroups.SelectAll();
            return;
        }

        var selectedYearGroups = LsbYearGroups.SelectedItems.Cast<SimsYearGroup>().ToList();
        var matchedRegistrationGroups = AddStudentsToGroupsViewModel.MatchingGroups.Where(g => g.IsMatched).ToList();
        var matchedYearGroups = selectedYearGroups
            .Where(g => matchedRegistrationGroups.Any(rg => rg.YearGroupName == g.Description))
            .ToList();

        foreach (var yearGroup in selectedYearGroups)
        {
            if (!matchedYearGroups.Contains(yearGroup))
            {
                LsbYearGroups.SelectedItems.Remove(yearGroup);
            }
        }
    }

    #endregion
}
