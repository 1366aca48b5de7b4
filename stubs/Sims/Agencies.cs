// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;

namespace SIMS.Entities
{
  public partial class AgencyType : AbstractDataLookup { }
  public partial class AgencyLinkType : AbstractDataLookup { }

  public enum AgencyStatus { Current, Active, Pending }

  /// <summary>
  /// An agency as the browse lists it.
  /// </summary>
  public partial class AgencySummary
  {
    public int AgencyID { get; set; }
    public string AgencyName { get; set; }
  }

  /// <summary>
  /// The student (or applicant) an agency is linked to.
  /// </summary>
  public partial class AgentStudentSummary
  {
    public AgentStudentSummary( PersonSummary person )
    {
      Person = person;
    }

    public PersonSummary Person { get; }

    public int PersonID
    {
      get { return Person.ID; }
    }
  }

  /// <summary>
  /// A link between an agency and a student or applicant (the agency_link table).
  /// </summary>
  public partial class AgencyLinkedStudent
  {
    public int AgencyLinkID { get; set; } = -1;
    public int AgencyID { get; set; }
    public AgencySummary AgencySummary { get; set; }
    public AgentStudentSummary StudentSummary { get; set; }
    public AgencyLinkType RelationType { get; set; }
    public AgencyStatus Status { get; set; }
    public bool SenLink { get; set; }
    public DateTime StartDate { get; set; }
  }

  /// <summary>
  /// A telephone number of an agency.
  /// </summary>
  public partial class AgencyTelephone
  {
    public IntegerAttribute IDAttribute { get; } = new IntegerAttribute { Value = -1 };
    public IntegerAttribute PersonIDAttribute { get; } = new IntegerAttribute();
    public StringAttribute NumberAttribute { get; } = new StringAttribute { Name = "Telephone number", Required = true, MaxLength = 20 };
    public EntityAttribute<TelephoneLocation> LocationAttribute { get; } = new EntityAttribute<TelephoneLocation>();
    public EntityAttribute<TelephoneDevice> DeviceAttribute { get; } = new EntityAttribute<TelephoneDevice>();
    public bool Main { get; set; }

    public string Number
    {
      get { return NumberAttribute.Value; }
      set { NumberAttribute.Value = value; }
    }

    public TelephoneLocation Location
    {
      get { return LocationAttribute.Value; }
    }
  }

  /// <summary>
  /// An agency (the agency table): its name, type, address, telephones and linked students.
  /// </summary>
  public partial class Agency
  {
    public IntegerAttribute AgencyIDAttribute { get; } = new IntegerAttribute { Value = -1 };
    public StringAttribute AgencyNameAttribute { get; } = new StringAttribute { Name = "Agency Name", Required = true, MaxLength = 100 };
    public EntityAttribute JobTitleAttribute { get; } = new EntityAttribute();
    public EntityAttribute AgencyTypeAttribute { get; } = new EntityAttribute { Name = "Agency Type", Required = true };
    public IntegerAttribute AddressIDAttribute { get; } = new IntegerAttribute();
    public Address AgencyAddress { get; set; } = new Address();
    public ListAttribute Telephones { get; } = new ListAttribute( new EntityCollection<AgencyTelephone>() );
    public EntityCollection<AgencyLinkedStudent> LinkedStudents { get; } = new EntityCollection<AgencyLinkedStudent>();
    public AgencyStatus Status { get; set; }

    public int AgencyID
    {
      get { return AgencyIDAttribute.Value; }
      set { AgencyIDAttribute.Value = value; }
    }

    public int AddressID
    {
      get { return AddressIDAttribute.IsNull ? 0 : AddressIDAttribute.Value; }
    }

    public AgencyType AgencyType
    {
      get { return AgencyTypeAttribute.Value as AgencyType; }
    }

    public ValidationErrors ValidationErrors
    {
      get
      {
        ValidationErrors errors = new ValidationErrors();
        AbstractAttribute.Valid( this, errors );
        foreach( AgencyTelephone telephone in Telephones.Value.Cast<AgencyTelephone>() )
          AbstractAttribute.Valid( telephone, errors );
        return errors;
      }
    }

    public bool Valid()
    {
      return ValidationErrors.Count == 0;
    }
  }

  /// <summary>
  /// The agency lookups.
  /// </summary>
  public partial class AgencyCache
  {
    public static EntityCollection<AgencyType> GetAgencyTypes()
    {
      return LookupStore.Get<AgencyType>();
    }

    public static EntityCollection<AgencyLinkType> GetAgencyLinkTypes()
    {
      return LookupStore.Get<AgencyLinkType>();
    }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// Finds agencies by name.
  /// </summary>
  public partial class BrowseAgency
  {
    public List<AgencySummary> Agencies { get; } = new List<AgencySummary>();

    /// <summary>
    /// The agencies whose name is the one given (ignoring case), or starts with it.
    /// </summary>
    public void Browse( string name, string agencyType, string town, object linkType, DateTime effectiveDate, string postcode )
    {
      Agencies.Clear();
      foreach( DataRow row in PeopleStore.Table( "SELECT agency_id, name FROM sims.agency WHERE name LIKE @name || '%' ORDER BY name <> @name, agency_id", ( "@name", name ?? "" ) ).Rows )
        Agencies.Add( new AgencySummary { AgencyID = (int)row["agency_id"], AgencyName = row["name"] as string } );
    }
  }

  /// <summary>
  /// Creates, loads and saves an agency with its address, telephones and links.
  /// </summary>
  public partial class EditAgency
  {
    public Agency Agency { get; private set; } = new Agency();

    public void createNew()
    {
      Agency = new Agency();
    }

    /// <summary>
    /// Loads the agency; its AgencyID is -1 when there is none.
    /// </summary>
    public void Load( int agencyId, DateTime effectiveDate )
    {
      Agency = new Agency();
      DataTable table = PeopleStore.Table( "SELECT * FROM sims.agency WHERE agency_id = @id", ( "@id", agencyId ) );
      if( table.Rows.Count == 0 )
        return;
      DataRow row = table.Rows[0];
      Agency.AgencyID = agencyId;
      Agency.AgencyNameAttribute.Value = row["name"] as string;
      Agency.AgencyTypeAttribute.Value = LookupStore.Find<AgencyType>( row["agency_type"] as string );
      Agency.JobTitleAttribute.Value = LookupStore.Find<JobTitle>( row["job_title"] as string );
      Agency.Status = Enum.TryParse( row["status"] as string, out AgencyStatus status ) ? status : AgencyStatus.Current;
      if( row["address_id"] is int addressId )
      {
        Agency.AddressIDAttribute.Value = addressId;
        Agency.AgencyAddress = PeopleStore.Table( "SELECT * FROM sims.address WHERE address_id = @id", ( "@id", addressId ) ).Rows.Cast<DataRow>().Select( r => new Address( r ) ).FirstOrDefault() ?? new Address();
      }
      foreach( DataRow phone in PeopleStore.Table( "SELECT * FROM sims.agency_telephone WHERE agency_id = @id", ( "@id", agencyId ) ).Rows )
      {
        AgencyTelephone telephone = new AgencyTelephone { Number = phone["number"] as string, Main = (bool)phone["main"] };
        telephone.IDAttribute.Value = (int)phone["agency_telephone_id"];
        telephone.LocationAttribute.Value = LookupStore.Find<TelephoneLocation>( phone["location"] as string );
        telephone.DeviceAttribute.Value = LookupStore.Find<TelephoneDevice>( phone["device"] as string );
        Agency.Telephones.Value.Add( telephone );
      }
      foreach( AgencyLinkedStudent link in AgencyStore.LoadLinks( "agency_id", agencyId ) )
        Agency.LinkedStudents.Add( link );
    }

    /// <summary>
    /// Saves the agency, its address, telephones and links in one transaction.
    /// </summary>
    public bool Save( DateTime effectiveDate )
    {
      using( DatabaseTransaction transaction = new DatabaseTransaction( Cache.CurrentDatabase ) )
      {
        try
        {
          Agency agency = Agency;
          int? addressId = null;
          if( agency.AgencyAddress != null && new[] { agency.AgencyAddress.Postcode, agency.AgencyAddress.Street, agency.AgencyAddress.Town, agency.AgencyAddress.HouseName, agency.AgencyAddress.HouseNumber, agency.AgencyAddress.Apartment }.Any( p => !string.IsNullOrWhiteSpace( p ) ) )
          {
            PeopleStore.SaveAddress( agency.AgencyAddress );
            addressId = agency.AgencyAddress.ID;
          }
          (string, object)[] values = { ( "@name", agency.AgencyNameAttribute.Value ), ( "@type", agency.AgencyType?.Description ), ( "@job", ( agency.JobTitleAttribute.Value as JobTitle )?.Description ), ( "@status", agency.Status.ToString() ), ( "@address", addressId ), ( "@id", agency.AgencyID ) };
          if( agency.AgencyID > 0 )
            PeopleStore.Execute( "UPDATE sims.agency SET name = @name, agency_type = @type, job_title = @job, status = @status, address_id = @address WHERE agency_id = @id", values );
          else
            agency.AgencyID = PeopleStore.Insert( "INSERT INTO sims.agency (name, agency_type, job_title, status, address_id) VALUES (@name, @type, @job, @status, @address)", values );
          foreach( AgencyTelephone telephone in agency.Telephones.Value.Cast<AgencyTelephone>() )
          {
            (string, object)[] phone = { ( "@agency", agency.AgencyID ), ( "@number", telephone.Number ), ( "@location", telephone.LocationAttribute.Value?.Description ), ( "@device", telephone.DeviceAttribute.Value?.Description ), ( "@main", telephone.Main ), ( "@id", telephone.IDAttribute.Value ) };
            if( telephone.IDAttribute.Value > 0 )
              PeopleStore.Execute( "UPDATE sims.agency_telephone SET number = @number, location = @location, device = @device, main = @main WHERE agency_telephone_id = @id", phone );
            else
              telephone.IDAttribute.Value = PeopleStore.Insert( "INSERT INTO sims.agency_telephone (agency_id, number, location, device, main) VALUES (@agency, @number, @location, @device, @main)", phone );
          }
          foreach( AgencyLinkedStudent link in agency.LinkedStudents )
          {
            link.AgencyID = agency.AgencyID;
            AgencyStore.SaveLink( link, link.StudentSummary?.PersonID ?? 0 );
          }
          transaction.Commit();
          return true;
        }
        catch( Exception ex )
        {
          transaction.RollBack();
          Cache.RaiseUserMessage( UserMessageEventEnum.err, ex.Message );
          return false;
        }
      }
    }
  }

  /// <summary>
  /// Reads and writes the links between agencies and people.
  /// </summary>
  internal static partial class AgencyStore
  {
    /// <summary>
    /// The links whose column ("agency_id" or "person_id") has the value.
    /// </summary>
    internal static List<AgencyLinkedStudent> LoadLinks( string column, int id )
    {
      return PeopleStore.Table( $"SELECT l.*, a.name FROM sims.agency_link l JOIN sims.agency a ON a.agency_id = l.agency_id WHERE l.{column} = @id ORDER BY l.agency_link_id", ( "@id", id ) ).Rows.Cast<DataRow>().Select( row => new AgencyLinkedStudent
      {
        AgencyLinkID = (int)row["agency_link_id"], AgencyID = (int)row["agency_id"], AgencySummary = new AgencySummary { AgencyID = (int)row["agency_id"], AgencyName = row["name"] as string },
        StudentSummary = new AgentStudentSummary( new PersonSummary { ID = (int)row["person_id"] } ), RelationType = LookupStore.Find<AgencyLinkType>( row["link_type"] as string ),
        Status = Enum.TryParse( row["status"] as string, out AgencyStatus status ) ? status : AgencyStatus.Current, SenLink = (bool)row["sen_link"], StartDate = (DateTime)row["start_date"]
      } ).ToList();
    }

    /// <summary>
    /// Adds a link that is not there yet (one per agency and person).
    /// </summary>
    internal static void SaveLink( AgencyLinkedStudent link, int personId )
    {
      if( personId <= 0 || link.AgencyID <= 0 )
        return;
      (string, object)[] values = { ( "@agency", link.AgencyID ), ( "@person", personId ), ( "@type", link.RelationType?.Description ), ( "@status", link.Status.ToString() ), ( "@sen", link.SenLink ), ( "@start", link.StartDate == default ? DateTime.Today : link.StartDate ) };
      DataTable existing = PeopleStore.Table( "SELECT agency_link_id FROM sims.agency_link WHERE agency_id = @agency AND person_id = @person", values );
      if( existing.Rows.Count > 0 )
        link.AgencyLinkID = (int)existing.Rows[0][0];
      else
        link.AgencyLinkID = PeopleStore.Insert( "INSERT INTO sims.agency_link (agency_id, person_id, link_type, status, sen_link, start_date) VALUES (@agency, @person, @type, @status, @sen, @start)", values );
    }
  }
}
