// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;

namespace SIMS.Entities
{
  public enum SchoolSiteState { Default, New }

  public partial class School : IIDEntity
  {
    public int ID
    {
      get { return SchoolId; }
    }

    public string Name
    {
      get { return SchoolName; }
    }
  }

  /// <summary>
  /// A site of a school, with its address.
  /// </summary>
  public partial class SchoolSite
  {
    public SchoolSiteState State { get; set; }
    public int ID { get; set; }
    public int Rank { get; set; }
    public string SiteName { get; set; }
    public Address SiteAddress { get; set; }
  }

  /// <summary>
  /// A school a pupil came from, as it is being created.
  /// </summary>
  public partial class HomeSchool
  {
    public string Name { get; set; }
    public string SchoolType { get; set; }
    public SchoolSiteCollection SchoolSites { get; } = new SchoolSiteCollection();
  }

  /// <summary>
  /// A school an applicant attended before: the school, dates, leaving reason and whether it is
  /// the current one.
  /// </summary>
  public partial class SchoolHistory
  {
    private SchoolHistory saved;

    public School School { get; set; }
    public LeavingReason ReasonForLeaving { get; set; }
    public DFESEnrolmentStatus EnrollmentMode { get; set; }
    public bool IsCurrentSchool { get; set; }
    public DateTimeAttribute DateOfArrivalAttribute { get; } = new DateTimeAttribute { Name = "Date of Arrival" };
    public DateTimeAttribute DateOfLeavingAttribute { get; } = new DateTimeAttribute { Name = "Date of Leaving" };
    public DateTime DateOfArrival { get { return DateOfArrivalAttribute.Value; } set { DateOfArrivalAttribute.Value = value; } }
    public DateTime DateOfLeaving { get { return DateOfLeavingAttribute.Value; } set { DateOfLeavingAttribute.Value = value; } }

    /// <summary>
    /// Marks the history as new.
    /// </summary>
    public void SetNew()
    {
      saved = null;
    }

    /// <summary>
    /// Keeps the current values, for UndoChanges.
    /// </summary>
    internal void Keep()
    {
      saved = (SchoolHistory)MemberwiseClone();
      saved.DateOfArrivalAttribute.Value = DateOfArrivalAttribute.Value;
      saved.DateOfLeavingAttribute.Value = DateOfLeavingAttribute.Value;
    }

    /// <summary>
    /// Puts back the values kept when the history was loaded.
    /// </summary>
    public void UndoChanges()
    {
      if( saved == null )
        return;
      School = saved.School;
      ReasonForLeaving = saved.ReasonForLeaving;
      EnrollmentMode = saved.EnrollmentMode;
      IsCurrentSchool = saved.IsCurrentSchool;
      DateOfArrivalAttribute.Value = saved.DateOfArrivalAttribute.Value;
      DateOfArrivalAttribute.IsNull = saved.DateOfArrivalAttribute.IsNull;
      DateOfLeavingAttribute.Value = saved.DateOfLeavingAttribute.Value;
      DateOfLeavingAttribute.IsNull = saved.DateOfLeavingAttribute.IsNull;
    }

    /// <summary>
    /// The history's faults: leaving before arriving.
    /// </summary>
    internal IEnumerable<ValidationError> Faults()
    {
      if( !DateOfArrivalAttribute.IsNull && !DateOfLeavingAttribute.IsNull && DateOfLeaving < DateOfArrival )
        yield return new ValidationError( $"The Date of Leaving at {School?.Name} must be after the Date of Arrival." );
    }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// Finds schools (the home_school table) by name.
  /// </summary>
  public partial class SchoolsBrowse
  {
    public List<School> Schools { get; } = new List<School>();

    /// <summary>
    /// The schools whose name starts with the one given ("" for all).
    /// </summary>
    public void GetSchools( string name )
    {
      Schools.Clear();
      foreach( DataRow row in PeopleStore.Table( "SELECT * FROM sims.home_school WHERE school_name LIKE @name || '%' ORDER BY school_name", ( "@name", name ?? "" ) ).Rows )
        Schools.Add( new School( row ) );
    }
  }

  /// <summary>
  /// Creates a school pupils came from.
  /// </summary>
  public partial class MaintainHomeSchool
  {
    public HomeSchool HomeSchool { get; private set; }

    public void CreateNew( string schoolType )
    {
      HomeSchool = new HomeSchool { SchoolType = schoolType };
    }

    public ValidationErrors Validate()
    {
      ValidationErrors errors = new ValidationErrors();
      if( string.IsNullOrWhiteSpace( HomeSchool?.Name ) )
        errors.Add( new ValidationError( "School Name is required." ) );
      return errors;
    }

    /// <summary>
    /// Saves the school and its sites' addresses.
    /// </summary>
    public void Save()
    {
      foreach( SchoolSite site in HomeSchool.SchoolSites )
        if( site.SiteAddress != null )
          PeopleStore.SaveAddress( site.SiteAddress );
      PeopleStore.Execute( "INSERT INTO sims.home_school (school_name, lea_number, lea_name, school_number, school_type, address_id) VALUES (@name, '', NULL, '', @type, @address)",
        ( "@name", HomeSchool.Name ), ( "@type", HomeSchool.SchoolType ), ( "@address", HomeSchool.SchoolSites.FirstOrDefault()?.SiteAddress?.ID ) );
    }
  }

  /// <summary>
  /// Finds address records.
  /// </summary>
  public partial class MaintainAddressInformation
  {
    /// <summary>
    /// The address records with the postcode, street and town given ("" or null for any).
    /// </summary>
    public List<Address> FindMatchingAddresses( string postcode, string houseNumber, string street, string town, object country = null, bool exact = false )
    {
      return PeopleStore.FindAddresses( postcode, street, town );
    }
  }

  /// <summary>
  /// Finds local authorities and health care trusts (the LocalAuthority lookups).
  /// </summary>
  public partial class BrowseLEA
  {
    public EntityCollection<LocalAuthority> GetNIHealthCareTrusts( string code, string name, string type )
    {
      return LookupStore.Get<LocalAuthority>();
    }
  }
}
