/*
 * Keeps the pending lookup, UDF and agency change groups that come from three process objects, and
 * exposes them as observable collections. The constructor either copies those lists or, when the
 * session flag says lookups are not imported, leaves the collections empty and uploads the pending
 * changes at once. UploadSimsProperties runs the lookup, UDF and agency steps in that order. It
 * sets IsUploadedSuccessfully to true only when all three steps report success. Each step skips
 * its process calls when its input is empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalroLin.Processes.Common;
using Common.Extensions;
using Common.ViewModels;

namespace GalroLin.ViewModels;

public class SimsPropertiesNotificationViewModel : BaseViewModel
{
  private readonly LookupProcess     _lookupProcess;
  private readonly UdfProcess        _udfProcess;
  private readonly AgencyProcess     _agencyProcess;

  private bool _isUploadedSuccessfully;

  public bool IsUploadedSuccessfully
  {
    get { return _isUploadedSuccessfully;}
    set { SetProperty(ref _isUploadedSuccessfully , value); }
  }

  public ObservableCollection<Models.App.LookupChangeGroup> RecentlyLookupChangeGroups
  {
    get { return _recentlyLookupChangeGroups;}
    set { _ = SetProperty(ref _recentlyLookupChangeGroups , value); }
  }

  public ObservableCollection<Models.App.LookupChangeGroup> AllLookupChangeGroups
  {
    get { return _allLookupChangeGroups;}
    set { _ = SetProperty(ref _allLookupChangeGroups , value); }
  }

  public ObservableCollection<Models.App.PropertyChangeGroup> UdfChanges
  {
    get { return _udfChanges;}
    set { _ = SetProperty(ref _udfChanges , value); }
  }

  public ObservableCollection<Models.App.PropertyChangeGroup> AgencyChanges
  {
    get { return _agencyChanges;}
    set { _ = SetProperty(ref _agencyChanges , value); }
  }
  private ObservableCollection<Models.App.LookupChangeGroup> _recentlyLookupChangeGroups;
  private ObservableCollection<Models.App.LookupChangeGroup> _allLookupChangeGroups;
  private ObservableCollection<Models.App.PropertyChangeGroup> _udfChanges;
  private ObservableCollection<Models.App.PropertyChangeGroup> _agencyChanges;

  public SimsPropertiesNotificationViewModel(LookupProcess lookupProcess, UdfProcess udfProcess, AgencyProcess agencyProcess)
  {
    _lookupProcess = lookupProcess;
    _udfProcess    = udfProcess;
    _agencyProcess = agencyProcess;

    // When the session flag is set, the collections are filled from copies of the processes'
    // current change lists and no upload runs here. Otherwise they start empty and stay empty
    // while the pending changes are sent.
    if (Helpers.Session.IsLookupImported)
    {
      RecentlyLookupChangeGroups = _lookupProcess.RecentlyLookupChangeGroups.ToObservableCollection();
      AllLookupChangeGroups      = _lookupProcess.AllLookupChangeGroups.ToObservableCollection();

      UdfChanges    = _udfProcess.UdfChanges.ToObservableCollection();
      AgencyChanges = _agencyProcess.AgencyChanges.ToObservableCollection();
    }
    else
    {
      RecentlyLookupChangeGroups = new ObservableCollection<Models.App.LookupChangeGroup>();
      AllLookupChangeGroups      = new ObservableCollection<Models.App.LookupChangeGroup>();

      UdfChanges    = new ObservableCollection<Models.App.PropertyChangeGroup>();
      AgencyChanges = new ObservableCollection<Models.App.PropertyChangeGroup>();

      // Only the recent lookup change groups are passed here, and true makes the lookup update
      // silent; the outcome lands in IsUploadedSuccessfully.
      UploadSimsProperties(_lookupProcess.RecentlyLookupChangeGroups, _udfProcess.UdfChanges, _agencyProcess.AgencyChanges, true);
    }
  }

  public void UploadSimsProperties(IEnumerable<Models.App.LookupChangeGroup> lookupChanges, IEnumerable<Models.App.PropertyChangeGroup> udfChanges, IEnumerable<Models.App.PropertyChangeGroup> agencyChanges, bool isSilentUpload = false)
  {
    IsUploadedSuccessfully = UploadSimsLookups(lookupChanges, isSilentUpload);
    // Each upload call sits to the left of && so it still runs after an earlier failure; for
    // example, lookups false, UDFs true and agencies true ends false.
    IsUploadedSuccessfully = UploadUdfs(udfChanges) && IsUploadedSuccessfully;
    IsUploadedSuccessfully = UploadAgencies(agencyChanges) && IsUploadedSuccessfully;
  }

  private bool UploadSimsLookups(IEnumerable<Models.App.LookupChangeGroup> lookupChanges, bool isSilentUpload = false)
  {
    // With no changes nothing is sent and the step counts as success, so it cannot turn the
    // overall flag false.
    if (lookupChanges.IsEmpty())
    {
      return true;
    }

    // Upload runs before UpdateGalroLinLookups, and only the second call's result decides
    // success.
    _lookupProcess.Upload(false);
    return _lookupProcess.UpdateGalroLinLookups(isSilentUpload);
  }

  private bool UploadUdfs(IEnumerable<Models.App.PropertyChangeGroup> udfChanges)
  {
    if (udfChanges.IsEmpty())
    {
      return true;
    }

    // As with lookups, Upload(false) runs first and only the update call's result is returned.
    _udfProcess.Upload(false);
    return _udfProcess.UpdateGalroLinUdfs();
  }

  private bool UploadAgencies(IEnumerable<Models.App.PropertyChangeGroup> agencyChanges)
  {
    if (agencyChanges.IsEmpty())
    {
      return true;
    }

    _agencyProcess.Upload(false);
    return _agencyProcess.UpdateGalroLinAgencies();
  }
}
