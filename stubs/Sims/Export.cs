// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Linq;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Processes;

namespace SIMS.Entities
{
  /// <summary>
  /// The lines of an address and its ID.
  /// </summary>
  public partial interface IAddress
  {
    int ID { get; }
    string Apartment { get; }
    string HouseName { get; }
    string HouseNumber { get; }
    string Street { get; }
    string District { get; }
    string Town { get; }
    string County { get; }
    string Postcode { get; }
    Country Country { get; }
  }

  public partial class PersonAddress : IAddress
  {
  }

  public partial class AgencySummary
  {
    /// <summary>
    /// The agency's main telephone number (or another, when none is main).
    /// </summary>
    public string Telephone
    {
      get { return PeopleStore.Table( "SELECT number FROM sims.agency_telephone WHERE agency_id = @id ORDER BY main DESC, agency_telephone_id", ( "@id", AgencyID ) ).Rows.Cast<System.Data.DataRow>().Select( r => r["number"] as string ).FirstOrDefault(); }
    }
  }

  public partial class AgencyTelephone
  {
    public TelephoneDevice Device
    {
      get { return DeviceAttribute.Value; }
    }

    /// <summary>
    /// The stand-in keeps no notes on an agency's telephones.
    /// </summary>
    public string Notes { get; set; }
  }

  public partial class ContactSummary
  {
    /// <summary>
    /// The address ID of the person's current home, or 0.
    /// </summary>
    public int CurrentHomeAddressId
    {
      get { return PeopleStore.LoadResidences<PersonAddress>( ID ).Where( r => r.AddressType?.Code == "H" ).Select( r => r.Address.ID ).FirstOrDefault(); }
    }
  }

  /// <summary>
  /// The sibling's names, dates, year, registration group and status.
  /// </summary>
  public partial class FamilyLink
  {
    public StringAttribute SiblingforenameAttribute { get; } = new StringAttribute();
    public StringAttribute SiblingSurnameAttribute { get; } = new StringAttribute();
    public DateTime SiblingDOB { get; set; }
    public DateTime SiblingDOA { get; set; }
    public DateTime SiblingDOL { get; set; }
    public string SiblingYear { get; set; }
    public string SiblingReg { get; set; }
    public string SiblingStatus { get; set; }
  }

  public partial class StudentDisability
  {
    public string Comment
    {
      get { return CommentAttribute.Value; }
    }
  }
}

namespace SIMS.Entities.Admissions
{
  public partial class ApplicationFreeSchoolMeal
  {
    public Country Country
    {
      get { return CountryAttribute.Value; }
    }

    public string Notes
    {
      get { return NotesAttribute.Value; }
    }
  }

  /// <summary>
  /// The applicant's picture and details kept as attributes, by their own types.
  /// </summary>
  public partial class DetailedApplication
  {
    public System.Drawing.Image Photo
    {
      get { return Applicant.Photo; }
    }

    public ServiceChildrenEducationIndicator ServiceChildrenEducationIndicator
    {
      get { return ServiceChildrenEducationIndicatorAttribute.Value as ServiceChildrenEducationIndicator; }
    }

    public Ethnicity Ethnicity
    {
      get { return EthnicityAttribute.Value as Ethnicity; }
    }

    public EthnicDataSource EthnicDataSource
    {
      get { return EthnicDatasourceAttribute.Value as EthnicDataSource; }
    }

    public Language MotherTongue
    {
      get { return DFESMotherTongueAttribute.Value as Language; }
    }

    public Language HomeLanguage
    {
      get { return HomeLanguageAttribute.Value as Language; }
    }
  }
}

namespace SIMS.Processes.Admissions
{
  /// <summary>
  /// A browser holds nothing to release.
  /// </summary>
  public partial class ApplicationBrowser : IDisposable
  {
    public void Dispose()
    {
    }
  }
}
