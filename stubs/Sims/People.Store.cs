// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;

namespace SIMS.Processes
{
  /// <summary>
  /// Reads people, their residences, telephones, e-mails and contacts from the stand-in's tables
  /// (stubs/Sims/sims.people.sql) and writes them back; the edit processes load and save through
  /// it.
  /// </summary>
  internal static partial class PeopleStore
  {
    private static readonly IDataParameter[] none = Array.Empty<IDataParameter>();

    internal static DataTable Table( string sql, params (string Name, object Value)[] values )
    {
      return Cache.CurrentDatabase.Query( sql, none, values ).Tables.Cast<DataTable>().FirstOrDefault() ?? new DataTable();
    }

    internal static void Execute( string sql, params (string Name, object Value)[] values )
    {
      Cache.CurrentDatabase.Query( sql, none, values );
    }

    internal static int Insert( string sql, params (string Name, object Value)[] values )
    {
      return Convert.ToInt32( Cache.CurrentDatabase.Query( sql + "; SELECT last_insert_rowid()", none, values ).Tables[0].Rows[0][0] );
    }

    private static object nullable( DateTimeAttribute attribute )
    {
      return attribute.IsNull ? null : (object)attribute.Value;
    }

    /// <summary>
    /// Fills a person's names, gender, title, date of birth, salutation, addressee and photo;
    /// false when there is no such person.
    /// </summary>
    internal static bool LoadPerson( int personId, Person person )
    {
      DataTable table = Table( "SELECT * FROM sims.person WHERE person_id = @id", ( "@id", personId ) );
      if( table.Rows.Count == 0 )
        return false;
      DataRow row = table.Rows[0];
      person.ID = personId;
      person.Forename = row["forename"] as string;
      person.Surname = row["surname"] as string;
      person.LegalSurname = row["legal_surname"] as string;
      person.ChosenName = row["chosen_forename"] as string;
      person.MiddleName = row["middle_name"] as string;
      person.Title = LookupStore.Find<Title>( row["title"] as string );
      person.Gender = LookupStore.Get<Gender>().ItemByCode( row["gender"] as string );
      if( row["dob"] is DateTime dob )
        person.DateOfBirth = dob;
      person.Salutation = row["salutation"] as string;
      person.Addressee = row["addressee"] as string;
      person.PhotoAttribute.Value = row["photo"] is DBNull ? null : row["photo"];
      return true;
    }

    /// <summary>
    /// Inserts or updates the person's row; a new person gets its ID.
    /// </summary>
    internal static void SavePerson( Person person )
    {
      (string, object)[] values =
      {
        ( "@forename", person.Forename ), ( "@surname", person.Surname ), ( "@legal_surname", person.LegalSurname ?? person.Surname ),
        ( "@chosen", person.ChosenName ?? person.Forename ), ( "@middle", person.MiddleName ), ( "@title", person.Title?.Description ),
        ( "@gender", person.Gender?.Code ), ( "@dob", nullable( person.DateOfBirthAttribute ) ), ( "@salutation", person.Salutation ),
        ( "@addressee", person.Addressee ), ( "@photo", person.PhotoAttribute.IsNull ? null : person.PhotoAttribute.Value ), ( "@id", person.ID )
      };
      if( person.ID > 0 )
        Execute( "UPDATE sims.person SET forename = @forename, surname = @surname, legal_surname = @legal_surname, chosen_forename = @chosen, middle_name = @middle, title = @title, gender = @gender, dob = @dob, salutation = @salutation, addressee = @addressee, photo = @photo WHERE person_id = @id", values );
      else
        person.ID = Insert( "INSERT INTO sims.person (external_id, forename, surname, legal_surname, chosen_forename, middle_name, title, gender, dob, salutation, addressee, photo) VALUES (lower(hex(randomblob(16))), @forename, @surname, @legal_surname, @chosen, @middle, @title, @gender, @dob, @salutation, @addressee, @photo)", values );
    }

    /// <summary>
    /// The person's residences that have not ended, each with the other people living at the
    /// same address.
    /// </summary>
    internal static List<T> LoadResidences<T>( int personId ) where T : PersonAddress, new()
    {
      List<T> residences = new List<T>();
      DataTable table = Table( "SELECT pa.person_address_id, pa.address_type, pa.start_date, pa.end_date, a.* FROM sims.person_address pa JOIN sims.address a ON a.address_id = pa.address_id WHERE pa.person_id = @id AND (pa.end_date IS NULL OR pa.end_date >= date('now', 'localtime')) ORDER BY pa.start_date", ( "@id", personId ) );
      foreach( DataRow row in table.Rows )
      {
        T residence = new T { ResidenceID = (int)row["person_address_id"], Person = new Person( personId ), AddressType = LookupStore.Find<AddressType>( row["address_type"] as string ), AddressState = AddressState.Existing, State = AddressState.Existing };
        residence.Address.Assign( new Address( row ) );
        residence.StartDate = (DateTime)row["start_date"];
        if( row["end_date"] is DateTime end )
          residence.EndDate = end;
        residence.Cohabitees = LoadCohabitees( residence.Address.ID, personId );
        residences.Add( residence );
      }
      return residences;
    }

    private static Cohabitees LoadCohabitees( int addressId, int personId )
    {
      Cohabitees cohabitees = new Cohabitees();
      DataTable table = Table( "SELECT pa.person_address_id, pa.person_id, pa.start_date, pa.end_date, p.forename, p.surname, v.role_text FROM sims.person_address pa JOIN sims.person p ON p.person_id = pa.person_id JOIN sims.stvw_vix_people v ON v.person_id = pa.person_id WHERE pa.address_id = @address AND pa.person_id <> @person AND (pa.end_date IS NULL OR pa.end_date >= date('now', 'localtime'))", ( "@address", addressId ), ( "@person", personId ) );
      foreach( DataRow row in table.Rows )
      {
        Cohabitee cohabitee = new Cohabitee { PersonID = (int)row["person_id"], Forename = row["forename"] as string, Surname = row["surname"] as string, RoleText = row["role_text"] as string, AddressId = addressId, ResidenceId = (int)row["person_address_id"], Status = ResidencyStatus.Current, StartDate = (DateTime)row["start_date"] };
        if( row["end_date"] is DateTime end )
          cohabitee.EndDate = end;
        cohabitees.Add( cohabitee );
      }
      return cohabitees;
    }

    /// <summary>
    /// Writes the person's residences: a deleted one is removed, an ended one closed, a new one
    /// added (on the matched address, or on a new address record); then the cohabitees' moves.
    /// </summary>
    internal static void SaveResidences( int personId, IEnumerable<PersonAddress> residences )
    {
      foreach( PersonAddress residence in residences.ToList() )
      {
        if( residence.State == AddressState.Deleted || residence.AddressState == AddressState.Deleted )
        {
          if( residence.ResidenceID > 0 )
            Execute( "DELETE FROM sims.person_address WHERE person_address_id = @id", ( "@id", residence.ResidenceID ) );
          continue;
        }
        SaveAddress( residence.Address );
        (string, object)[] values = { ( "@person", personId ), ( "@address", residence.Address.ID ), ( "@type", residence.AddressType?.Description ?? "Home" ), ( "@start", residence.StartDateAttribute.IsNull ? DateTime.Today : residence.StartDate ), ( "@end", nullable( residence.EndDateAttribute ) ), ( "@id", residence.ResidenceID ) };
        if( residence.ResidenceID > 0 )
          Execute( "UPDATE sims.person_address SET address_id = @address, address_type = @type, start_date = @start, end_date = @end WHERE person_address_id = @id", values );
        else
          residence.ResidenceID = Insert( "INSERT INTO sims.person_address (person_id, address_id, address_type, start_date, end_date) VALUES (@person, @address, @type, @start, @end)", values );
        foreach( Cohabitee cohabitee in residence.Cohabitees ?? new Cohabitees() )
          SaveCohabitee( cohabitee, residence );
      }
    }

    /// <summary>
    /// A cohabitee's residence: an existing one gets its end date; a new one (negative ID) is
    /// added at the residence's address.
    /// </summary>
    private static void SaveCohabitee( Cohabitee cohabitee, PersonAddress residence )
    {
      if( cohabitee.PersonID <= 0 )
        return;
      if( cohabitee.ResidenceId > 0 && cohabitee.AddressId != residence.Address.ID )
      {
        Execute( "UPDATE sims.person_address SET end_date = @end WHERE person_address_id = @id", ( "@end", nullable( cohabitee.EndDateAttribute ) ), ( "@id", cohabitee.ResidenceId ) );
        return;
      }
      if( Table( "SELECT person_address_id FROM sims.person_address WHERE person_id = @person AND address_id = @address AND end_date IS NULL", ( "@person", cohabitee.PersonID ), ( "@address", residence.Address.ID ) ).Rows.Count > 0 )
        return;
      cohabitee.ResidenceId = Insert( "INSERT INTO sims.person_address (person_id, address_id, address_type, start_date) VALUES (@person, @address, @type, @start)", ( "@person", cohabitee.PersonID ), ( "@address", residence.Address.ID ), ( "@type", residence.AddressType?.Description ?? "Home" ), ( "@start", cohabitee.StartDateAttribute.IsNull ? DateTime.Today : cohabitee.StartDate ) );
      cohabitee.AddressId = residence.Address.ID;
    }

    /// <summary>
    /// Inserts a new address record or updates an edited one.
    /// </summary>
    internal static void SaveAddress( Address address )
    {
      (string, object)[] values =
      {
        ( "@apartment", address.Apartment ), ( "@house_name", address.HouseName ), ( "@house_number", address.HouseNumber ), ( "@street", address.Street ),
        ( "@district", address.District ), ( "@town", address.Town ), ( "@post_town", address.PostTown ), ( "@county", address.County ),
        ( "@postcode", address.Postcode ), ( "@country", address.Country?.Description ), ( "@id", address.ID )
      };
      if( address.ID > 0 )
        Execute( "UPDATE sims.address SET apartment = @apartment, house_name = @house_name, house_number = @house_number, street = @street, district = @district, town = @town, post_town = @post_town, county = @county, postcode = @postcode, country = @country WHERE address_id = @id", values );
      else
        address.ID = Insert( "INSERT INTO sims.address (apartment, house_name, house_number, street, district, town, post_town, county, postcode, country) VALUES (@apartment, @house_name, @house_number, @street, @district, @town, @post_town, @county, @postcode, @country)", values );
    }

    /// <summary>
    /// Address records whose postcode, street and town start with the ones given ("" for any).
    /// </summary>
    internal static List<Address> FindAddresses( string postcode, string street, string town )
    {
      DataTable table = Table( "SELECT * FROM sims.address WHERE coalesce(postcode, '') LIKE @postcode || '%' AND coalesce(street, '') LIKE @street || '%' AND coalesce(town, '') LIKE @town || '%' ORDER BY address_id", ( "@postcode", postcode ?? "" ), ( "@street", street ?? "" ), ( "@town", town ?? "" ) );
      return table.Rows.Cast<DataRow>().Select( r => new Address( r ) ).ToList();
    }

    /// <summary>
    /// The person's assessments of proficiency in English, by date.
    /// </summary>
    internal static List<StudentProficiencyInEnglish> LoadProficiencies( int personId )
    {
      return Table( "SELECT * FROM sims.english_proficiency WHERE person_id = @id ORDER BY date_of_assessment", ( "@id", personId ) ).Rows.Cast<DataRow>().Select( r =>
      {
        StudentProficiencyInEnglish assessment = new StudentProficiencyInEnglish { ID = (int)r["english_proficiency_id"], DateOfAssessment = (DateTime)r["date_of_assessment"] };
        assessment.ProficiencyAttribute.Value = LookupStore.Get<EnglishProficiency>().ItemByCode( r["level"] as string );
        return assessment;
      } ).ToList();
    }

    /// <summary>
    /// The person's siblings: the students and applicants who share a contact with parental
    /// responsibility with them (the rule of the sibling views), with their current year and
    /// registration groups.
    /// </summary>
    internal static List<FamilyLink> LoadFamilyLinks( int personId )
    {
      DataTable table = Table( "SELECT DISTINCT p.person_id, p.forename, p.surname, p.gender, p.dob, s.date_of_admission, s.leaving_date, " +
        "CASE WHEN s.person_id IS NULL THEN 'Applicant' WHEN s.leaving_date <= date('now', 'localtime') THEN 'Leaver' ELSE 'Current' END AS status, " +
        "(SELECT code FROM sims.current_group c WHERE c.person_id = p.person_id AND c.group_type = 'YearGroup') AS year_group, (SELECT code FROM sims.current_group c WHERE c.person_id = p.person_id AND c.group_type = 'RegGroup') AS reg_group " +
        "FROM sims.relation r1 JOIN sims.relation r2 ON r2.contact_id = r1.contact_id AND r2.person_id <> r1.person_id AND r2.parental_responsibility JOIN sims.person p ON p.person_id = r2.person_id " +
        "LEFT JOIN sims.student s ON s.person_id = p.person_id WHERE r1.person_id = @id AND r1.parental_responsibility ORDER BY p.person_id", ( "@id", personId ) );
      return table.Rows.Cast<DataRow>().Select( r =>
      {
        FamilyLink link = new FamilyLink { SiblingName = r["surname"] + ", " + r["forename"], SiblingGender = LookupStore.Get<Gender>().ItemByCode( r["gender"] as string ),
          SiblingYear = r["year_group"] as string, SiblingReg = r["reg_group"] as string, SiblingStatus = r["status"] as string };
        link.SiblingIdAttribute.Value = (int)r["person_id"];
        link.SiblingforenameAttribute.Value = r["forename"] as string;
        link.SiblingSurnameAttribute.Value = r["surname"] as string;
        link.SiblingDOB = r["dob"] as DateTime? ?? default;
        link.SiblingDOA = r["date_of_admission"] as DateTime? ?? default;
        link.SiblingDOL = r["leaving_date"] as DateTime? ?? default;
        return link;
      } ).ToList();
    }

    internal static void SaveProficiencies( int personId, IEnumerable<StudentProficiencyInEnglish> assessments )
    {
      foreach( StudentProficiencyInEnglish assessment in assessments.ToList() )
      {
        (string, object)[] values = { ( "@person", personId ), ( "@date", assessment.DateOfAssessment ), ( "@level", assessment.ProficiencyAttribute.Value?.Code ), ( "@id", assessment.ID ) };
        if( assessment.ID > 0 )
          Execute( "UPDATE sims.english_proficiency SET date_of_assessment = @date, level = @level WHERE english_proficiency_id = @id", values );
        else
          assessment.ID = Insert( "INSERT INTO sims.english_proficiency (person_id, date_of_assessment, level) VALUES (@person, @date, @level)", values );
      }
    }

    internal static List<Telephone> LoadTelephones( int personId )
    {
      DataTable table = Table( "SELECT * FROM sims.telephone WHERE person_id = @id ORDER BY telephone_id", ( "@id", personId ) );
      return table.Rows.Cast<DataRow>().Select( r => new Telephone
      {
        ID = (int)r["telephone_id"], PersonID = personId, Number = r["number"] as string, Location = LookupStore.Find<TelephoneLocation>( r["location"] as string ),
        Device = LookupStore.Find<TelephoneDevice>( r["device"] as string ), Main = YesNo.Of( (bool)r["main"] ), Primary = YesNo.Of( (bool)r["is_primary"] ), Notes = r["notes"] as string
      } ).ToList();
    }

    internal static void SaveTelephones( int personId, IEnumerable<Telephone> telephones )
    {
      foreach( Telephone telephone in telephones.ToList() )
      {
        if( telephone.State == TelephoneState.Deleted )
        {
          Execute( "DELETE FROM sims.telephone WHERE telephone_id = @id", ( "@id", telephone.ID ) );
          continue;
        }
        (string, object)[] values = { ( "@person", personId ), ( "@location", telephone.Location?.Description ), ( "@device", telephone.Device?.Description ), ( "@number", telephone.Number ), ( "@main", telephone.Main?.Code == "T" ), ( "@primary", telephone.Primary?.Code == "T" ), ( "@notes", telephone.Notes ), ( "@id", telephone.ID ) };
        if( telephone.ID > 0 )
          Execute( "UPDATE sims.telephone SET location = @location, device = @device, number = @number, main = @main, is_primary = @primary, notes = @notes WHERE telephone_id = @id", values );
        else
          telephone.ID = Insert( "INSERT INTO sims.telephone (person_id, location, device, number, main, is_primary, notes) VALUES (@person, @location, @device, @number, @main, @primary, @notes)", values );
        telephone.PersonID = personId;
      }
    }

    internal static List<EMail> LoadEmails( int personId )
    {
      DataTable table = Table( "SELECT * FROM sims.email WHERE person_id = @id ORDER BY email_id", ( "@id", personId ) );
      return table.Rows.Cast<DataRow>().Select( r => new EMail
      {
        ID = (int)r["email_id"], PersonID = personId, Address = r["email_address"] as string, Location = LookupStore.Find<EMailLocation>( r["location"] as string ),
        Main = YesNo.Of( (bool)r["main"] ), Primary = YesNo.Of( (bool)r["is_primary"] ), Notes = r["notes"] as string
      } ).ToList();
    }

    internal static void SaveEmails( int personId, IEnumerable<EMail> emails )
    {
      foreach( EMail email in emails.ToList() )
      {
        if( email.State == EMailState.Deleted )
        {
          Execute( "DELETE FROM sims.email WHERE email_id = @id", ( "@id", email.ID ) );
          continue;
        }
        (string, object)[] values = { ( "@person", personId ), ( "@location", email.Location?.Description ), ( "@address", email.Address ), ( "@main", email.Main?.Code == "T" ), ( "@primary", email.Primary?.Code == "T" ), ( "@notes", email.Notes ), ( "@id", email.ID ) };
        if( email.ID > 0 )
          Execute( "UPDATE sims.email SET location = @location, email_address = @address, main = @main, is_primary = @primary, notes = @notes WHERE email_id = @id", values );
        else
          email.ID = Insert( "INSERT INTO sims.email (person_id, location, email_address, main, is_primary, notes) VALUES (@person, @location, @address, @main, @primary, @notes)", values );
        email.PersonID = personId;
      }
    }
  }
}

namespace SIMS.Processes
{
  public abstract partial class AbstractProcess
  {
    /// <summary>
    /// A command of the given SQL text on Cache.CurrentDatabase.
    /// </summary>
    protected System.Data.IDbCommand createDatabaseCommandDynamicSQL( string sql )
    {
      return Cache.CurrentDatabase.CreateCommand( sql );
    }
  }
}
