/*
 * A two-step WPF dialog in which the user picks an academic year and then a year group from two
 * Telerik grid views. On Loaded, a one-second background DispatcherTimer defers LoadData, which
 * binds the collections, checks the first stepper and hides the loading overlay. Stepper_OnChecked
 * takes the checked stepper as sender, animates the connector and swaps the visible grid.
 * _currentStepIndex is the shared state behind validation, button labels and Back/Next navigation.
 * Next on the last step sets the result to true and closes, and callers then read GetResult and
 * the two selection getters.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalroLin.Models.Sims;
using GalroLin.Views.Controls;
using Common;
using Common.Controls;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using Humanizer;
using MaterialDesignThemes.Wpf;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using static Common.Shared.SharedEnums;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Duration = System.Windows.Duration;
using Timer = System.Timers.Timer;

namespace GalroLin.Views.Dialogs
{
  /// <summary>
  ///   Interaction logic for SelectAcademicYearDialog.xaml
  /// </summary>
  public partial class SelectAcademicYearDialog
  {
    #region Properties

    /// <summary>
    /// Set from the constructor arguments and bound to the grids only in LoadData; they are public
    /// fields, not properties.
    /// </summary>
    public ObservableCollection<SimsAcademicYear> AcademicYears;
    public ObservableCollection<SimsYearGroup> YearGroups;

    /// <summary>
    /// Used as a one-shot timer: the first tick stops it and clears the field.
    /// </summary>
    private DispatcherTimer _loadingTimer;
    /// <summary>
    /// Set at the end of LoadData so a repeated Loaded event does not start the timer and reload
    /// again.
    /// </summary>
    private bool _isDataLoaded;

    private SimsAcademicYear _selectedAcademicYear;
    private SimsYearGroup _selectedYearGroup;

    /// <summary>
    /// Stays null unless Next is pressed on the last step, which is the only place it becomes true.
    /// </summary>
    private bool? _dialogResult;
    /// <summary>
    /// Starts at 0 and is changed only by AnimateSteppers, so the click handlers move steps by
    /// checking a stepper rather than by writing this field.
    /// </summary>
    private int _currentStepIndex;

    #endregion

    public bool? GetResult()
    {
      return _dialogResult;
    }

    public SimsAcademicYear GetSelectedAcademicYear()
    {
      return _selectedAcademicYear;
    }

    public SimsYearGroup GetSelectedYearGroup()
    {
      return _selectedYearGroup;
    }

    /// <summary>
    /// async void, so exceptions are not observed by any caller. The code after the await resumes
    /// on the UI context captured from the timer tick, so the UI elements can be touched.
    /// </summary>
    private async void LoadData()
    {
      Log.Event( "Loading data" );

      GrdvAcademicYears.ItemsSource = AcademicYears;
      GrdvYearGroups.ItemsSource = YearGroups;

      await ThreadHelpers.Sleep();

      // Checking the first stepper runs Stepper_OnChecked with index 0. Because _currentStepIndex
      // is already 0, no animation plays, but the academic-year grid is shown and the buttons are
      // set.
      StpAcademicYears.Enable();
      StpAcademicYears.Check();

      _isDataLoaded = true;

      BdrMainOverlay.Hide( isHoldPosition: false );

      OvcLoading.HideLoading();

      Log.Event( "Loaded data" );
    }

    private void InitTimers()
    {
      Log.Event( "Initializing timers" );

      // Background priority lets the dialog render first; without the Stop in the tick handler the
      // timer would fire every second.
      _loadingTimer = new DispatcherTimer( DispatcherPriority.Background ) { Interval = 1.Seconds() };
      _loadingTimer.Tick += LoadingTimer_OnTick;
      _loadingTimer.Start();
    }

    private void AnimateSteppers( int currentIndex )
    {
      Log.Event( $"Animate steppers to index {currentIndex}" );

      try
      {
        // A fresh name scope on every call keeps RegisterName from throwing on a name that is
        // already registered. It runs before the early return, so it happens even when the index
        // has not changed.
        NameScope.SetNameScope( this, new NameScope() );
        RegisterName( nameof( StConnector ), StConnector );

        if ( _currentStepIndex == currentIndex )
        {
          return;
        }

        // The connector's ScaleX is the fraction of the way to the last stepper, using float
        // division. With three stepper children lastIndex is 2, so moving from 0 to 1 animates
        // from 0 to 0.5; with two children, from 0 to 1.
        var lastIndex = GrdSteppers.Children.Count - 1;
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
          From = 1f / lastIndex * _currentStepIndex,
          To = 1f / lastIndex * currentIndex,
          Duration = 250.Milliseconds()
        };

        var storyboard = new System.Windows.Media.Animation.Storyboard();

        System.Windows.Media.Animation.Storyboard.SetTargetProperty( animation, new PropertyPath( ScaleTransform.ScaleXProperty ) );
        System.Windows.Media.Animation.Storyboard.SetTargetName( animation, nameof( StConnector ) );
        storyboard.Children.Add( animation );
        storyboard.Begin( this );
      }
      catch ( Exception e )
      {
        Log.Event( $"Cannot animate steppers to index: '{currentIndex}'", e, LogLevel.Error );
      }

      // Updated after the try, so the step index follows the checked stepper even if the animation
      // failed.
      _currentStepIndex = currentIndex;
    }

    private void ShowStepperContent()
    {
      Log.Event( $"Show step '{_currentStepIndex}' content" );

      // Only the grid for the current step is visible.
      GrdAcademicYears.Visibility = ( _currentStepIndex == 0 ).ToVisibility( isHidden: false );
      GrdYearGroups.Visibility = ( _currentStepIndex == 1 ).ToVisibility( isHidden: false );

      BtnBack.IsEnabled = _currentStepIndex != 0;
      var nextButtonLabel = _currentStepIndex == 1 ? "CONFIRM" : "NEXT";
      BtnNext.Content = nextButtonLabel;

      // The year-group stepper is enabled only once step 1 is reached; clearing the academic-year
      // selection disables it again.
      if ( _currentStepIndex == 1 )
      {
        StpYearGroups.Enable();
      }
    }

    /// <summary>
    /// Checks the grids' SelectedItems, not the cached _selected fields. Any index other than 0 or
    /// 1 passes.
    /// </summary>
    private bool ValidateCurrentStep()
    {
      Log.Event( $"Validate step '{_currentStepIndex}'" );

      switch ( _currentStepIndex )
      {
        case 0 when GrdvAcademicYears.SelectedItems.IsEmpty():
          const string message0 = "Please select a SIMS Academic Year in order to continue to next step";
          Log.Event( message0, LogLevel.Warn );
          SnbSelectAcademicYear.ShowMessage( message0, MessageType.Warning );
          return false;
        case 1 when GrdvYearGroups.SelectedItems.IsEmpty():
          const string message1 = "Please select a SIMS Year Group in order to continue to next step";
          Log.Event( message1, LogLevel.Warn );
          SnbSelectAcademicYear.ShowMessage( message1, MessageType.Warning );
          return false;
      }

      return true;
    }

    /// <summary>
    /// Only stores the collections; binding waits for LoadData so the loading overlay shows first.
    /// </summary>
    public SelectAcademicYearDialog( ObservableCollection<SimsAcademicYear> simsAcademicYears, ObservableCollection<SimsYearGroup> simsYearGroups )
    {
      InitializeComponent();
      Log.Event( "Initialized" );

      AcademicYears = simsAcademicYears;
      YearGroups = simsYearGroups;
    }

    #region Events

    private void SelectAcademicYearDialog_OnLoaded( object sender, RoutedEventArgs e )
    {
      if ( _isDataLoaded )
      {
        return;
      }

      Log.Event( "Loaded" );

      InitTimers();
    }

    private void BtnBack_OnClick( object sender , RoutedEventArgs e )
    {
      Log.Event( "Button Back is OnClick" );

      // Back on the first step does nothing.
      if ( _currentStepIndex <= 0 )
      {
        return;
      }

      var index = _currentStepIndex - 1;
      // A child that is not a Stepper makes the click a no-op.
      var currentStep = GrdSteppers.Children[ index ] as Stepper;

      if ( currentStep == null )
      {
        return;
      }

      // Blocks repeat clicks for 500 ms. System.Timers.Timer raises Elapsed on a thread-pool
      // thread, so re-enabling the button goes through Dispatcher.Invoke, and the timer disposes
      // itself on its first Elapsed.
      BtnBack.IsHitTestVisible = false;
      var clickTimer = new Timer( 500 );
      clickTimer.Elapsed += ( obj , args ) =>
      {
        Dispatcher.Invoke( () =>
        {
          BtnBack.IsHitTestVisible = true;
          clickTimer.Dispose();
          return;
        } );
      };
      clickTimer.Start();

      // Checking the previous stepper raises Stepper_OnChecked, which sets the new index and
      // content.
      currentStep.Check();
    }

    private void BtnNext_OnClick( object sender , RoutedEventArgs e )
    {
      Log.Event( "Button Next is OnClick" );

      // Ignores an index outside the stepper children.
      if ( _currentStepIndex > GrdSteppers.Children.Count - 1 || _currentStepIndex < 0 )
      {
        return;
      }

      if ( !ValidateCurrentStep() )
      {
        return;
      }

      // On the last step Next acts as CONFIRM and closes with a true result.
      if ( _currentStepIndex == GrdSteppers.Children.Count - 1 )
      {
        _dialogResult = true;
        Close();
        return;
      }

      var index = _currentStepIndex + 1;
      var currentStep = GrdSteppers.Children[ index ] as Stepper;

      if ( currentStep == null )
      {
        return;
      }

      // Same 500 ms click guard as the Back button.
      BtnNext.IsHitTestVisible = false;
      var clickTimer = new Timer( 500 );
      clickTimer.Elapsed += ( obj , args ) =>
      {
        Dispatcher.Invoke( () =>
        {
          BtnNext.IsHitTestVisible = true;
          clickTimer.Dispose();
          return;
        } );
      };
      clickTimer.Start();

      currentStep.Check();
    }

    private void BtnClearGridViewFilter_OnClick( object sender, RoutedEventArgs e )
    {
      Log.Event( "Button ClearGridViewFilter is OnClick" );

      // The button's Tag must hold the grid view; the grid's filters are cleared, and then the
      // text of its search panel box is emptied.
      var button = sender as Button;
      var gridView = button?.Tag as RadGridView;
      gridView?.OnClearFilters();
      var searchPanel = gridView?.FindChildByType<GridViewSearchPanel>();
      var textBox = searchPanel?.FindChildByType<RadWatermarkTextBox>();
      if ( textBox != null )
      {
        textBox.Text = string.Empty;
      }
    }

    private void GridView_OnFilterOperatorsLoading( object sender, FilterOperatorsLoadingEventArgs e )
    {
      e.OnFilterOperatorsLoading();
    }

    private void GridView_OnFiltering( object sender, GridViewFilteringEventArgs e )
    {
      if ( !( sender is RadGridView gridView ) )
      {
        return;
      }

      gridView.OnFiltering( e );
    }

    private void GridView_OnFiltered( object sender, GridViewFilteredEventArgs e )
    {
      if ( !( sender is RadGridView gridView ) )
      {
        return;
      }

      gridView.OnFiltered();
    }

    private void GrdvAcademicYears_OnSelectionChanged( object sender, SelectionChangeEventArgs e )
    {
      if ( !( sender is RadGridView gridView ) )
      {
        return;
      }

      var selectedAcademicYear = gridView.SelectedItem as SimsAcademicYear;

      // A cleared selection disables the year-group stepper and keeps the previous
      // _selectedAcademicYear.
      if ( selectedAcademicYear == null )
      {
        StpYearGroups.Disable();
        return;
      }

      // Resets every flag, then sets the one whose SimsId matches, so at most one year is flagged.
      // Matching is by SimsId, not by reference.
      foreach ( var year in AcademicYears )
      {
        year.IsSelectedAcademicYear = false;
      }

      AcademicYears.First( y => y.SimsId == selectedAcademicYear.SimsId ).IsSelectedAcademicYear = true;
      _selectedAcademicYear = selectedAcademicYear;

      Log.Event( "GridView AcademicYears selection changed: " + _selectedAcademicYear.Description );
    }

    private void GrdvAcademicYears_OnLoaded( object sender, RoutedEventArgs e )
    {
      Log.Event( "GridView AcademicYears loaded" );

      if ( !( sender is RadGridView gridView ) )
      {
        return;
      }

      var scrollViewer = gridView.ChildrenOfType<ScrollViewer>().FirstOrDefault();

      // When the grid's vertical scrollbar is visible, the separator's right margin widens from 1
      // to 18; otherwise it stays 1.
      if ( scrollViewer != null && scrollViewer.ComputedVerticalScrollBarVisibility.ToBoolean() )
      {
        BdrAcademicYearsBottomSeparator.Margin = new Thickness( 1, 0, 18, 1 );
        return;
      }

      BdrAcademicYearsBottomSeparator.Margin = new Thickness( 1, 0, 1, 1 );
    }

    private void GrdvYearGroups_OnSelectionChanged( object sender, SelectionChangeEventArgs e )
    {
      if ( !( sender is RadGridView gridView ) )
      {
        return;
      }

      var selectedYearGroup = gridView.SelectedItem as SimsYearGroup;

      // A cleared selection keeps the previous _selectedYearGroup.
      if ( selectedYearGroup == null )
      {
        return;
      }

      _selectedYearGroup = selectedYearGroup;
      Log.Event( "GridView YearGroups selection changed: " + _selectedYearGroup.Description );
    }

    private void GrdvYearGroups_OnLoaded( object sender, RoutedEventArgs e )
    {
      Log.Event( "GridView YearGroups loaded" );

      if ( !( sender is RadGridView gridView ) )
      {
        return;
      }

      var scrollViewer = gridView.ChildrenOfType<ScrollViewer>().FirstOrDefault();

      // Same separator margin rule as for the academic-years grid.
      if ( scrollViewer != null && scrollViewer.ComputedVerticalScrollBarVisibility.ToBoolean() )
      {
        BdrYearGroupsBottomSeparator.Margin = new Thickness( 1, 0, 18, 1 );
        return;
      }

      BdrYearGroupsBottomSeparator.Margin = new Thickness( 1, 0, 1, 1 );
    }

    private void LoadingTimer_OnTick( object sender , EventArgs e )
    {
      try
      {
        // Stopping and dropping the timer lets LoadData run from this tick only. If stopping
        // throws, the timers are initialized again before LoadData still runs.
        _loadingTimer.Stop();
        _loadingTimer = null;
      }
      catch ( Exception exception )
      {
        Log.Event( "Loading timer crashed. Try to initialize again" , exception , LogLevel.Error );
        InitTimers();
      }

      LoadData();
    }

    private void Stepper_OnChecked( object sender, RoutedEventArgs e )
    {
      // The stepper's position among GrdSteppers' children is the step index. AnimateSteppers must
      // run before ShowStepperContent because it updates _currentStepIndex, which
      // ShowStepperContent reads.
      var newIndex = GrdSteppers.Children.IndexOf( (Stepper) sender );
      Log.Event( $"Stepper Checked with index {newIndex}" );
      AnimateSteppers( newIndex );
      ShowStepperContent();
    }

    private void ScvRegistrationGroups_OnPreviewMouseWheel( object sender , MouseWheelEventArgs e )
    {
      if ( !( sender is ScrollViewer scrollViewer ) )
      {
        return;
      }

      try
      {
        // Turns the vertical wheel into horizontal scrolling. A negative delta (wheel down)
        // scrolls right by two lines; any other delta scrolls left by two.
        if ( e.Delta < 0 )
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
      catch ( Exception local )
      {
        Log.Event( "Cannot disable horizontal scroll event & emit vertical scroll event" , local , LogLevel.Error );
      }
    }

    #endregion

  }
}
