// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;
using SIMS.Processes;

namespace SIMS.Entities
{
  public partial class Occupation : AbstractDataLookup { }
  public partial class ContactHomeLanguage : AbstractDataLookup { }
  public partial class ContactPrioritySource : AbstractDataLookup { }

  public enum StudentContactStatus { Current, Inactive }

  /// <summary>
  /// The contact person of a relation: names, title and gender, with the salutation and
  /// addressee they give and whether they live at an address.
  /// </summary>
  public partial class ContactSummary : IIDEntity
  {
    public int ID { get; set; } = -1;

    public int PersonID
    {
      get { return ID; }
    }

    public string Forename { get; set; } = string.Empty;
    public string Surname { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public Title Title { get; set; }
    public EntityAttribute<Gender> GenderAttribute { get; } = new EntityAttribute<Gender>();

    public Gender Gender
    {
      get { return GenderAttribute.Value; }
      set { GenderAttribute.Value = value; }
    }

    /// <summary>
    /// The address IDs of the person's current residences.
    /// </summary>
    internal List<int> AddressIDs { get; } = new List<int>();

    /// <summary>
    /// True when the person lives at the address now.
    /// </summary>
    public bool CurrentAddressMatches( int addressId )
    {
      return AddressIDs.Contains( addressId );
    }

    /// <summary>
    /// "Title Surname", such as "Mrs Smith".
    /// </summary>
    public string Salutation()
    {
      return string.Join( " ", new[] { Title?.Description, Surname }.Where( p => !string.IsNullOrWhiteSpace( p ) ) );
    }

    /// <summary>
    /// "Title Initial Surname", such as "Mrs J Smith".
    /// </summary>
    public string ParentalAddressee()
    {
      string initials = string.Join( " ", new[] { Forename, MiddleName }.Where( p => !string.IsNullOrWhiteSpace( p ) ).Select( p => p.Substring( 0, 1 ) ) );
      return string.Join( " ", new[] { Title?.Description, initials, Surname }.Where( p => !string.IsNullOrWhiteSpace( p ) ) );
    }
  }

  /// <summary>
  /// A contact's relation to a student or applicant (the relation table).
  /// </summary>
  public partial interface IContactRelation
  {
    ContactSummary ContactPerson { get; }
    RelationType RelationType { get; set; }
    int Priority { get; set; }
    bool ParentalResponsibility { get; set; }
    bool Correspondence { get; set; }
    bool PupilReport { get; set; }
    bool LegalOrder { get; set; }
    BoolAttribute ElectronicCommunicationAttribute { get; }
    ContactPrioritySource ContactPrioritySource { get; }
    StudentContactStatus Status { get; set; }
  }

  /// <summary>
  /// The relation of a contact to a student or applicant (ContextId is their person ID).
  /// </summary>
  public partial class ContactRelation : IContactRelation
  {
    internal int RelationID { get; set; } = -1;

    public ContactSummary ContactPerson { get; set; } = new ContactSummary();
    public RelationType RelationType { get; set; }
    public int Priority { get; set; }
    public bool ParentalResponsibility { get; set; }
    public bool Correspondence { get; set; }
    public bool PupilReport { get; set; }
    public bool LegalOrder { get; set; }
    public bool CopyBills { get; set; }
    public BoolAttribute ElectronicCommunicationAttribute { get; } = new BoolAttribute { Value = false };
    public IntegerAttribute ContextIdAttribute { get; } = new IntegerAttribute();
    public EntityAttribute ContactPrioritySourceAttribute { get; } = new EntityAttribute();
    public StudentContactStatus Status { get; set; }

    public ContactPrioritySource ContactPrioritySource
    {
      get { return ContactPrioritySourceAttribute.Value as ContactPrioritySource; }
    }

    public int ContextId
    {
      get { return ContextIdAttribute.Value; }
      set { ContextIdAttribute.Value = value; }
    }
  }

  /// <summary>
  /// A contact's relation to a student.
  /// </summary>
  public partial class StudentContact : ContactRelation
  {
  }

  /// <summary>
  /// A contact's relation to an applicant.
  /// </summary>
  public partial class ApplicationRelation : ContactRelation
  {
  }

  public partial interface IContactRelations
  {
    EntityCollection Value { get; }
  }

  public partial class ContactRelations : EntityCollection<IContactRelation>, IContactRelations
  {
  }

  /// <summary>
  /// A student or applicant a contact is related to, as the contact's record lists them.
  /// </summary>
  public partial class StudentRelationshipExt : IIDEntity
  {
    /// <summary>
    /// The student's (or applicant's) person ID.
    /// </summary>
    public int ID { get; set; }
    public string Forename { get; set; }
    public string Surname { get; set; }
    public RelationType RelationType { get; set; }
    public bool CopyBills { get; set; }
    public PersonSummary Student { get; set; }
  }

  /// <summary>
  /// A contact: a person with residences, telephones, e-mails, the relation being edited and
  /// the students they are related to.
  /// </summary>
  public partial class Contact : Person
  {
    public ContactRelation ContactRelation { get; set; } = new StudentContact();
    public EntityCollection<PersonAddress> ContResidencys { get; } = new EntityCollection<PersonAddress>();
    public ListAttribute Phones { get; } = new ListAttribute( new EntityCollection<Telephone>() );
    public ListAttribute Emails { get; } = new ListAttribute( new EntityCollection<EMail>() );
    public ListAttribute Relationships { get; } = new ListAttribute( new EntityCollection<StudentRelationshipExt>() );
    public EntityCollection<UDFValue> UDFValues { get; } = new EntityCollection<UDFValue>();
    public StringAttribute NINumberAttribute { get; } = new StringAttribute { Name = "NI Number", MaxLength = 13 };
    public StringAttribute WorkPlaceAttribute { get; } = new StringAttribute { Name = "Place of Work", MaxLength = 60 };
    public StringAttribute JobTitleAttribute { get; } = new StringAttribute { Name = "Job Title", MaxLength = 30 };

    public string NINumber
    {
      get { return NINumberAttribute.Value; }
      set { NINumberAttribute.Value = value; }
    }

    public string WorkPlace
    {
      get { return WorkPlaceAttribute.Value; }
      set { WorkPlaceAttribute.Value = value; }
    }

    public string JobTitle
    {
      get { return JobTitleAttribute.Value; }
      set { JobTitleAttribute.Value = value; }
    }

    public Occupation Occupation { get; set; }
    public ContactHomeLanguage FirstLanguage { get; set; }
    public bool Translator { get; set; }

    /// <summary>
    /// The contact's faults.
    /// </summary>
    public ValidationErrors Errors
    {
      get
      {
        ValidationErrors errors = ValidationErrors;
        foreach( Telephone telephone in Phones.Value.Cast<Telephone>() )
          AbstractAttribute.Valid( telephone, errors );
        return errors;
      }
    }
  }

  /// <summary>
  /// A person ID, as the contact processes take it.
  /// </summary>
  public partial class PersonID
  {
    public PersonID( int id )
    {
      ID = id;
    }

    public int ID { get; }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// Base of the contact edit processes: the contact being edited and its checks.
  /// </summary>
  public abstract partial class AbstractContactProcess
  {
    public Contact Contact { get; protected set; }

    /// <summary>
    /// False when the contact's NI number belongs to another person.
    /// </summary>
    public bool validateContact()
    {
      if( string.IsNullOrWhiteSpace( Contact?.NINumber ) )
        return true;
      return PeopleStore.Table( "SELECT person_id FROM sims.contact WHERE ni_number = @ni AND person_id <> @id", ( "@ni", Contact.NINumber ), ( "@id", Contact.ID ) ).Rows.Count == 0;
    }
  }

  /// <summary>
  /// Adds or edits a contact and their relation to a student or applicant; saves the person,
  /// contact details, residences, telephones, e-mails and the relation.
  /// </summary>
  public partial class EditContact : AbstractContactProcess
  {
    /// <summary>
    /// True when the relation being edited is to an applicant.
    /// </summary>
    public bool Is_Applicant { get; set; }

    /// <summary>
    /// Starts a new contact, with an empty value of each contact user defined field.
    /// </summary>
    public void Add()
    {
      Contact = new Contact();
      PeopleStore.LoadUdfValues( Contact.UDFValues, "PER", "CON", 0 );
    }

    /// <summary>
    /// Gives the new contact a new relation to a student.
    /// </summary>
    public void CreateNewStudentContact()
    {
      Contact.ContactRelation = new StudentContact();
    }

    /// <summary>
    /// Loads the contact with the given person ID; the contact is null when there is none.
    /// </summary>
    public void Populate( PersonID personId )
    {
      Populate( personId.ID );
    }

    public void Populate( Person person )
    {
      Populate( person.ID );
    }

    private void Populate( int personId )
    {
      Contact = new Contact();
      if( !PeopleStore.LoadPerson( personId, Contact ) )
      {
        Contact = null;
        return;
      }
      ContactStore.LoadContact( Contact );
    }

    /// <summary>
    /// Makes the relation the one edited (and saved) with the contact; an existing relation of
    /// this contact keeps its values.
    /// </summary>
    public void SetStudentContact( IContactRelation relation )
    {
      ContactRelation contactRelation = (ContactRelation)relation;
      contactRelation.ContactPerson.ID = Contact.ID;
      Contact.ContactRelation = contactRelation;
    }

    public bool Valid()
    {
      return Contact.Errors.Count == 0 && validateContact();
    }

    /// <summary>
    /// Saves the contact in one transaction; false when it fails (the message goes to the
    /// Cache's user messages).
    /// </summary>
    public bool Save()
    {
      using( DatabaseTransaction transaction = new DatabaseTransaction( Cache.CurrentDatabase ) )
      {
        try
        {
          ContactStore.SaveContact( Contact );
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
  /// Reads and writes contacts and relations.
  /// </summary>
  internal static partial class ContactStore
  {
    /// <summary>
    /// The contacts of a student or applicant, by priority.
    /// </summary>
    internal static List<ContactRelation> LoadRelations( int personId )
    {
      List<ContactRelation> relations = new List<ContactRelation>();
      bool applicant = PeopleStore.Table( "SELECT person_id FROM sims.student WHERE person_id = @id", ( "@id", personId ) ).Rows.Count == 0;
      foreach( DataRow row in PeopleStore.Table( "SELECT * FROM sims.relation WHERE person_id = @id ORDER BY coalesce(priority, 255), relation_id", ( "@id", personId ) ).Rows )
      {
        ContactRelation relation = applicant ? new ApplicationRelation() : (ContactRelation)new StudentContact();
        relation.RelationID = (int)row["relation_id"];
        relation.ContextId = personId;
        relation.RelationType = LookupStore.Find<RelationType>( row["relation_type"] as string );
        relation.Priority = row["priority"] is byte priority ? priority : 0;
        relation.ParentalResponsibility = (bool)row["parental_responsibility"];
        relation.LegalOrder = (bool)row["legal_order"];
        relation.Correspondence = (bool)row["correspondence"];
        relation.PupilReport = (bool)row["pupil_report"];
        relation.ElectronicCommunicationAttribute.Value = (bool)row["electronic_communication"];
        relation.ContactPerson = LoadSummary( (int)row["contact_id"] );
        relations.Add( relation );
      }
      return relations;
    }

    private static ContactSummary LoadSummary( int contactId )
    {
      Person person = new Person();
      PeopleStore.LoadPerson( contactId, person );
      ContactSummary summary = new ContactSummary { ID = contactId, Forename = person.Forename ?? "", Surname = person.Surname ?? "", MiddleName = person.MiddleName ?? "", Title = person.Title, Gender = person.Gender };
      summary.AddressIDs.AddRange( PeopleStore.LoadResidences<PersonAddress>( contactId ).Select( r => r.Address.ID ) );
      return summary;
    }

    /// <summary>
    /// Fills a loaded person's contact details, residences, telephones, e-mails, user defined
    /// field values and the students they are related to.
    /// </summary>
    internal static void LoadContact( Contact contact )
    {
      DataTable table = PeopleStore.Table( "SELECT * FROM sims.contact WHERE person_id = @id", ( "@id", contact.ID ) );
      if( table.Rows.Count > 0 )
      {
        DataRow row = table.Rows[0];
        contact.Occupation = LookupStore.Find<Occupation>( row["occupation"] as string );
        contact.WorkPlace = row["work_place"] as string;
        contact.JobTitle = row["job_title"] as string;
        contact.NINumber = row["ni_number"] as string;
        contact.FirstLanguage = LookupStore.Find<ContactHomeLanguage>( row["first_language"] as string );
        contact.Translator = (bool)row["translator"];
        contact.Honours = row["honours"] as string;
        contact.ParentalBallot = (bool)row["parental_ballot"];
        contact.Nation = LookupStore.Find<Nation>( row["nation"] as string );
      }
      foreach( PersonAddress residence in PeopleStore.LoadResidences<PersonAddress>( contact.ID ) )
        contact.ContResidencys.Add( residence );
      foreach( Telephone telephone in PeopleStore.LoadTelephones( contact.ID ) )
        contact.Phones.Value.Add( telephone );
      foreach( EMail email in PeopleStore.LoadEmails( contact.ID ) )
        contact.Emails.Value.Add( email );
      PeopleStore.LoadUdfValues( contact.UDFValues, "PER", "CON", contact.ID );
      foreach( DataRow row in PeopleStore.Table( "SELECT r.person_id, r.relation_type, r.priority, r.legal_order, p.forename, p.surname, p.gender FROM sims.relation r JOIN sims.person p ON p.person_id = r.person_id WHERE r.contact_id = @id", ( "@id", contact.ID ) ).Rows )
      {
        contact.Relationships.Value.Add( new StudentRelationshipExt
        {
          ID = (int)row["person_id"], Forename = row["forename"] as string, Surname = row["surname"] as string, RelationType = LookupStore.Find<RelationType>( row["relation_type"] as string ),
          Priority = row["priority"] is byte priority ? priority : 0, LegalOrder = (bool)row["legal_order"],
          Student = new PersonSummary { ID = (int)row["person_id"], Forename = row["forename"] as string, Surname = row["surname"] as string, Gender = LookupStore.Get<Gender>().ItemByCode( row["gender"] as string ) }
        } );
      }
    }

    /// <summary>
    /// Saves the person, the contact row, residences, telephones, e-mails, user defined field
    /// values and the relation being edited (one relation per contact and student or applicant).
    /// </summary>
    internal static void SaveContact( Contact contact )
    {
      PeopleStore.SavePerson( contact );
      (string, object)[] values = { ( "@id", contact.ID ), ( "@occupation", contact.Occupation?.Description ), ( "@work", contact.WorkPlace ), ( "@job", contact.JobTitle ), ( "@ni", contact.NINumber ), ( "@language", contact.FirstLanguage?.Description ), ( "@translator", contact.Translator ) };
      PeopleStore.Execute( "INSERT INTO sims.contact (person_id, occupation, work_place, job_title, ni_number, first_language, translator) VALUES (@id, @occupation, @work, @job, @ni, @language, @translator) ON CONFLICT (person_id) DO UPDATE SET occupation = @occupation, work_place = @work, job_title = @job, ni_number = @ni, first_language = @language, translator = @translator", values );
      PeopleStore.SaveResidences( contact.ID, contact.ContResidencys );
      PeopleStore.SaveTelephones( contact.ID, contact.Phones.Value.Cast<Telephone>() );
      PeopleStore.SaveEmails( contact.ID, contact.Emails.Value.Cast<EMail>() );
      PeopleStore.SaveUdfValues( contact.UDFValues, contact.ID );

      ContactRelation relation = contact.ContactRelation;
      if( relation == null || relation.ContextId <= 0 )
        return;
      relation.ContactPerson.ID = contact.ID;
      (string, object)[] relationValues =
      {
        ( "@person", relation.ContextId ), ( "@contact", contact.ID ), ( "@type", relation.RelationType?.Description ), ( "@priority", relation.Priority > 0 ? (object)(byte)relation.Priority : null ),
        ( "@pr", relation.ParentalResponsibility ), ( "@legal", relation.LegalOrder ), ( "@correspondence", relation.Correspondence ), ( "@report", relation.PupilReport ),
        ( "@electronic", !relation.ElectronicCommunicationAttribute.IsNull && relation.ElectronicCommunicationAttribute.Value )
      };
      DataTable existing = PeopleStore.Table( "SELECT relation_id FROM sims.relation WHERE person_id = @person AND contact_id = @contact", relationValues );
      if( existing.Rows.Count > 0 )
        PeopleStore.Execute( "UPDATE sims.relation SET relation_type = @type, priority = @priority, parental_responsibility = @pr, legal_order = @legal, correspondence = @correspondence, pupil_report = @report, electronic_communication = @electronic WHERE person_id = @person AND contact_id = @contact", relationValues );
      else
        relation.RelationID = PeopleStore.Insert( "INSERT INTO sims.relation (person_id, contact_id, relation_type, priority, parental_responsibility, legal_order, correspondence, pupil_report, electronic_communication) VALUES (@person, @contact, @type, @priority, @pr, @legal, @correspondence, @report, @electronic)", relationValues );
    }
  }
}
