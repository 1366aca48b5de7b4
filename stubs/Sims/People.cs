// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SIMS.Processes;

namespace SIMS.Entities
{
  public partial class Gender : AbstractDataLookup { }
  public partial class Title : AbstractDataLookup { }
  public partial class Country : AbstractDataLookup { }
  public partial class AddressType : AbstractDataLookup { }
  public partial class TelephoneLocation : AbstractDataLookup { }
  public partial class TelephoneDevice : AbstractDataLookup { }
  public partial class EMailLocation : AbstractDataLookup { }
  public partial class RelationType : AbstractDataLookup { }

  /// <summary>
  /// A yes/no flag given as a value with the code "T" or "F".
  /// </summary>
  public partial class YesNo : AbstractDataLookup
  {
    public static YesNo Of( bool value )
    {
      return new YesNo { ID = value ? 1 : 0, Code = value ? "T" : "F", Description = value ? "Yes" : "No" };
    }
  }

  public enum AddressState { Default, Existing, NewLow, Edited, Created, Matched, Deleted, Confirmed, New, Removed }
  public enum TelephoneState { Default, Edited, Deleted, NewLow }
  public enum EMailState { Default, New, Created, Edited, Deleted }
  public enum ResidencyStatus { Current, New, NoLongerResiding, WentTo, HomeResidency, LivesAtHome, Left, Removed, Confirmed }

  /// <summary>
  /// The names, gender and date of birth of a person (the person table).
  /// </summary>
  public partial class PersonSummary : IIDEntity
  {
    public IntegerAttribute IDAttribute { get; } = new IntegerAttribute { Value = -1 };
    public StringAttribute ForenameAttribute { get; } = new StringAttribute { Name = "Forename", Required = true, MaxLength = 100 };
    public StringAttribute SurnameAttribute { get; } = new StringAttribute { Name = "Surname", Required = true, MaxLength = 100 };
    public StringAttribute LegalSurnameAttribute { get; } = new StringAttribute { Name = "Legal Surname", MaxLength = 100 };
    public StringAttribute ChosenNameAttribute { get; } = new StringAttribute { Name = "Chosen Name", MaxLength = 100 };
    public StringAttribute MiddleNameAttribute { get; } = new StringAttribute { Name = "Middle Name", MaxLength = 100 };
    public EntityAttribute GenderAttribute { get; } = new EntityAttribute { Name = "Gender" };
    public EntityAttribute TitleAttribute { get; } = new EntityAttribute { Name = "Title" };

    public int ID
    {
      get { return IDAttribute.Value; }
      set { IDAttribute.Value = value; }
    }

    public int PersonID
    {
      get { return ID; }
      set { ID = value; }
    }

    public string Forename
    {
      get { return ForenameAttribute.Value; }
      set { ForenameAttribute.Value = value; }
    }

    public string Surname
    {
      get { return SurnameAttribute.Value; }
      set { SurnameAttribute.Value = value; }
    }

    public string LegalSurname
    {
      get { return LegalSurnameAttribute.Value; }
      set { LegalSurnameAttribute.Value = value; }
    }

    public string ChosenName
    {
      get { return ChosenNameAttribute.Value; }
      set { ChosenNameAttribute.Value = value; }
    }

    public string MiddleName
    {
      get { return MiddleNameAttribute.Value; }
      set { MiddleNameAttribute.Value = value; }
    }

    public Gender Gender
    {
      get { return GenderAttribute.Value as Gender; }
      set { GenderAttribute.Value = value; }
    }

    public Title Title
    {
      get { return TitleAttribute.Value as Title; }
      set { TitleAttribute.Value = value; }
    }

    public override string ToString()
    {
      return $"{ChosenName ?? Forename} {Surname} ({ID})";
    }
  }

  /// <summary>
  /// A person; new when its ID is -1 (or 0), until saved.
  /// </summary>
  public partial class Person : PersonSummary
  {
    public Person()
    {
    }

    public Person( int id )
    {
      ID = id;
    }

    public DateTimeAttribute DateOfBirthAttribute { get; } = new DateTimeAttribute { Name = "Date of Birth" };
    public StringAttribute SalutationAttribute { get; } = new StringAttribute { Name = "Salutation", MaxLength = 100 };
    public StringAttribute AddresseeAttribute { get; } = new StringAttribute { Name = "Addressee", MaxLength = 100 };
    public ObjectAttribute PhotoAttribute { get; } = new ObjectAttribute();

    public DateTime DateOfBirth
    {
      get { return DateOfBirthAttribute.Value; }
      set { DateOfBirthAttribute.Value = value; }
    }

    public string Salutation
    {
      get { return SalutationAttribute.Value; }
      set { SalutationAttribute.Value = value; }
    }

    public string Addressee
    {
      get { return AddresseeAttribute.Value; }
      set { AddresseeAttribute.Value = value; }
    }

    /// <summary>
    /// The picture, read from the image file's bytes that PhotoAttribute holds; one set is held
    /// as PNG.
    /// </summary>
    public Image Photo
    {
      get { return PhotoAttribute.Value is byte[] bytes ? Image.FromStream( new MemoryStream( bytes ) ) : null; }
      set
      {
        if( value == null )
        {
          PhotoAttribute.Value = null;
          return;
        }
        using( MemoryStream stream = new MemoryStream() )
        {
          value.Save( stream, ImageFormat.Png );
          PhotoAttribute.Value = stream.ToArray();
        }
      }
    }

    public bool Valid()
    {
      return AbstractAttribute.Valid( this, new ValidationErrors() );
    }

    public ValidationErrors ValidationErrors
    {
      get
      {
        ValidationErrors errors = new ValidationErrors();
        AbstractAttribute.Valid( this, errors );
        return errors;
      }
    }
  }

  /// <summary>
  /// An address record, shared by the people who live there.
  /// </summary>
  public partial class Address : IIDEntity
  {
    public Address()
    {
    }

    internal Address( DataRow row )
    {
      ID = (int)row["address_id"];
      Apartment = row["apartment"] as string;
      HouseName = row["house_name"] as string;
      HouseNumber = row["house_number"] as string;
      Street = row["street"] as string;
      District = row["district"] as string;
      Town = row["town"] as string;
      PostTown = row["post_town"] as string;
      County = row["county"] as string;
      Postcode = row["postcode"] as string;
      Country = LookupStore.Find<Country>( row["country"] as string );
      State = AddressState.Existing;
    }

    public IntegerAttribute IDAttribute { get; } = new IntegerAttribute { Value = -1 };

    public int ID
    {
      get { return IDAttribute.Value; }
      set { IDAttribute.Value = value; }
    }

    public string Apartment { get; set; }
    public string HouseName { get; set; }
    public string HouseNumber { get; set; }
    public string Street { get; set; }
    public string District { get; set; }
    public string Town { get; set; }
    public string PostTown { get; set; }
    public string County { get; set; }
    public string Postcode { get; set; }
    public Country Country { get; set; }
    public AddressState State { get; set; }

    /// <summary>
    /// Copies another address, its ID included.
    /// </summary>
    public void Assign( Address other )
    {
      ID = other.ID;
      Apartment = other.Apartment;
      HouseName = other.HouseName;
      HouseNumber = other.HouseNumber;
      Street = other.Street;
      District = other.District;
      Town = other.Town;
      PostTown = other.PostTown;
      County = other.County;
      Postcode = other.Postcode;
      Country = other.Country;
    }

    public string SingleLineAddress
    {
      get
      {
        string house = string.Join( " ", new[] { HouseNumber, HouseName }.Where( p => !string.IsNullOrWhiteSpace( p ) ) );
        return string.Join( ", ", new[] { Apartment, house, Street, District, Town, County, Postcode, Country?.Description }.Where( p => !string.IsNullOrWhiteSpace( p ) ) );
      }
    }
  }

  /// <summary>
  /// A person's stay at an address: the address (ID is the address's), its type and dates.
  /// </summary>
  public partial interface IPersonAddress
  {
    int ID { get; }
    AddressType AddressType { get; }
    Cohabitees Cohabitees { get; }
    string Apartment { get; }
    string HouseName { get; }
    string HouseNumber { get; }
    string Street { get; }
    string District { get; }
    string PostTown { get; }
    string County { get; }
    string Postcode { get; }
    Country Country { get; }
    string SingleLineAddress { get; }
  }

  /// <summary>
  /// A person's residence at an address (person_address). The address fields are those of
  /// Address; Cohabitees are the other people living there, with the changes to save.
  /// </summary>
  public partial class PersonAddress : IPersonAddress
  {
    public Address Address { get; } = new Address();
    public Person Person { get; set; }
    public AddressType AddressType { get; set; }
    public AddressState AddressState { get; set; }
    public AddressState State { get; set; }
    public DateTimeAttribute StartDateAttribute { get; } = new DateTimeAttribute { Name = "Start Date", Value = DateTime.Today };
    public DateTimeAttribute EndDateAttribute { get; } = new DateTimeAttribute { Name = "End Date" };
    public Cohabitees Cohabitees { get; set; } = new Cohabitees();

    /// <summary>
    /// The residence's own row, -1 until saved.
    /// </summary>
    internal int ResidenceID { get; set; } = -1;

    public int ID
    {
      get { return Address.ID; }
    }

    public DateTime StartDate
    {
      get { return StartDateAttribute.Value; }
      set { StartDateAttribute.Value = value; }
    }

    public DateTime EndDate
    {
      get { return EndDateAttribute.Value; }
      set { EndDateAttribute.Value = value; }
    }

    public string Apartment { get { return Address.Apartment; } set { Address.Apartment = value; } }
    public string HouseName { get { return Address.HouseName; } set { Address.HouseName = value; } }
    public string HouseNumber { get { return Address.HouseNumber; } set { Address.HouseNumber = value; } }
    public string Street { get { return Address.Street; } set { Address.Street = value; } }
    public string District { get { return Address.District; } set { Address.District = value; } }
    public string Town { get { return Address.Town; } set { Address.Town = value; } }
    public string PostTown { get { return Address.PostTown; } set { Address.PostTown = value; } }
    public string County { get { return Address.County; } set { Address.County = value; } }
    public string Postcode { get { return Address.Postcode; } set { Address.Postcode = value; } }
    public Country Country { get { return Address.Country; } set { Address.Country = value; } }

    public string SingleLineAddress
    {
      get { return Address.SingleLineAddress; }
    }

    /// <summary>
    /// Takes the address (and its ID) of an existing address record.
    /// </summary>
    public void Assign( Address address )
    {
      Address.Assign( address );
    }

    /// <summary>
    /// Marks the residence to be removed on save.
    /// </summary>
    public void SetDeleted()
    {
      State = AddressState.Deleted;
    }
  }

  /// <summary>
  /// Someone else who lives at an address: their residence there and its status.
  /// </summary>
  public partial class Cohabitee
  {
    private static int nextID;

    public int PersonID { get; set; }
    public string Forename { get; set; }
    public string Surname { get; set; }
    public string RoleText { get; set; }

    /// <summary>
    /// The address's ID.
    /// </summary>
    public int AddressId { get; set; }

    /// <summary>
    /// The residence's ID; a new one is negative until saved.
    /// </summary>
    public int ResidenceId { get; set; }

    public ResidencyStatus Status { get; set; }
    public DateTimeAttribute StartDateAttribute { get; } = new DateTimeAttribute { Name = "Start Date" };
    public DateTimeAttribute EndDateAttribute { get; } = new DateTimeAttribute { Name = "End Date" };

    public DateTime StartDate
    {
      get { return StartDateAttribute.Value; }
      set { StartDateAttribute.Value = value; }
    }

    public DateTime EndDate
    {
      get { return EndDateAttribute.Value; }
      set { EndDateAttribute.Value = value; }
    }

    /// <summary>
    /// A new, temporary residence ID.
    /// </summary>
    public static int GetNextID()
    {
      return System.Threading.Interlocked.Decrement( ref nextID );
    }

    public void Assign( Cohabitee other )
    {
      PersonID = other.PersonID;
      Forename = other.Forename;
      Surname = other.Surname;
      RoleText = other.RoleText;
      AddressId = other.AddressId;
      ResidenceId = other.ResidenceId;
      Status = other.Status;
      StartDateAttribute.Value = other.StartDateAttribute.Value;
      StartDateAttribute.IsNull = other.StartDateAttribute.IsNull;
      EndDateAttribute.Value = other.EndDateAttribute.Value;
      EndDateAttribute.IsNull = other.EndDateAttribute.IsNull;
    }
  }

  public partial class Cohabitees : EntityCollection<Cohabitee>
  {
  }

  /// <summary>
  /// A telephone number of a person.
  /// </summary>
  public partial class Telephone : IIDEntity
  {
    public IntegerAttribute IDAttribute { get; } = new IntegerAttribute { Value = -1 };
    public StringAttribute NumberAttribute { get; } = new StringAttribute { Name = "Telephone number", Required = true, MaxLength = 20 };

    public int ID
    {
      get { return IDAttribute.Value; }
      set { IDAttribute.Value = value; }
    }

    public int PersonID { get; set; }

    public string Number
    {
      get { return NumberAttribute.Value; }
      set { NumberAttribute.Value = value; }
    }

    public EntityAttribute<TelephoneLocation> LocationAttribute { get; } = new EntityAttribute<TelephoneLocation>();
    public EntityAttribute<TelephoneDevice> DeviceAttribute { get; } = new EntityAttribute<TelephoneDevice>();

    public TelephoneLocation Location
    {
      get { return LocationAttribute.Value; }
      set { LocationAttribute.Value = value; }
    }

    public TelephoneDevice Device
    {
      get { return DeviceAttribute.Value; }
      set { DeviceAttribute.Value = value; }
    }

    public IIDCodeDescriptionEntity Main { get; set; } = YesNo.Of( false );
    public IIDCodeDescriptionEntity Primary { get; set; } = YesNo.Of( false );
    public string Notes { get; set; }
    public TelephoneState State { get; set; }

    public void SetMain()
    {
      Main = YesNo.Of( true );
      edited();
    }

    public void SetSecondary()
    {
      Main = YesNo.Of( false );
      edited();
    }

    public void SetPrimary()
    {
      Primary = YesNo.Of( true );
      edited();
    }

    public void SetNonPrimary()
    {
      Primary = YesNo.Of( false );
      edited();
    }

    private void edited()
    {
      if( State == TelephoneState.Default )
        State = TelephoneState.Edited;
    }
  }

  /// <summary>
  /// An e-mail address of a person.
  /// </summary>
  public partial class EMail : IIDEntity
  {
    public EMail()
    {
    }

    /// <summary>
    /// An e-mail from a row of the e-mail table's shape (email_id, person_id, location (the
    /// location's ID), main and primary ("T"/"F"), email_address, notes).
    /// </summary>
    public EMail( DataRow row )
    {
      ID = Convert.ToInt32( row["email_id"] );
      PersonID = Convert.ToInt32( row["person_id"] );
      Location = LookupStore.Get<EMailLocation>().ItemByID( Convert.ToInt32( row["location"] ) );
      Main = YesNo.Of( (string)row["main"] == "T" );
      Primary = YesNo.Of( (string)row["primary"] == "T" );
      Address = row["email_address"] as string;
      Notes = row["notes"] as string;
    }

    public IntegerAttribute IDAttribute { get; } = new IntegerAttribute { Value = -1 };

    public int ID
    {
      get { return IDAttribute.Value; }
      set { IDAttribute.Value = value; }
    }

    public int PersonID { get; set; }
    public string Address { get; set; }
    public EMailLocation Location { get; set; }
    public IIDCodeDescriptionEntity Main { get; set; } = YesNo.Of( false );
    public IIDCodeDescriptionEntity Primary { get; set; } = YesNo.Of( false );
    public string Notes { get; set; }
    public EMailState State { get; set; }

    public void SetNonPrimary()
    {
      Primary = YesNo.Of( false );
      if( State == EMailState.Default )
        State = EMailState.Edited;
    }
  }
}
