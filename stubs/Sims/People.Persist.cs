// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;
using SIMS.Entities.Admissions;

namespace SIMS.Entities
{
  public partial class StudentMedicalCondition
  {
    /// <summary>
    /// The condition's row in the medical_condition table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }
}

namespace SIMS.Entities.Admissions
{
  public partial class ApplicationMedicalCondition
  {
    /// <summary>
    /// The condition's row in the medical_condition table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// A person's nationalities, medical events and conditions, and ethnicity, religion, languages,
  /// boarder and traveller values (stubs/Sims/sims.records.sql), for students and applicants alike.
  /// </summary>
  internal static partial class PeopleStore
  {
    /// <summary>
    /// Writes the person's rows of the table: rows no longer held are deleted, held ones (ID
    /// above 0) updated and new ones inserted, getting their IDs.
    /// </summary>
    private static void SaveRows<T>( string table, int personId, IEnumerable<T> records, Func<T, int> getId, Action<T, int> setId, Func<T, (string Name, object Value)[]> columns )
    {
      List<T> list = records.ToList();
      HashSet<int> kept = new HashSet<int>( list.Select( getId ).Where( id => id > 0 ) );
      foreach( DataRow row in Table( $"SELECT {table}_id FROM sims.{table} WHERE person_id = @person", ( "@person", personId ) ).Rows )
        if( !kept.Contains( Convert.ToInt32( row[0] ) ) )
          Execute( $"DELETE FROM sims.{table} WHERE {table}_id = @id", ( "@id", row[0] ) );
      foreach( T record in list )
      {
        (string Name, object Value)[] values = columns( record );
        string[] names = values.Select( v => v.Name.Substring( 1 ) ).ToArray();
        (string, object)[] all = values.Concat( new[] { ( "@person", (object)personId ), ( "@id", (object)getId( record ) ) } ).ToArray();
        if( getId( record ) > 0 )
          Execute( $"UPDATE sims.{table} SET {string.Join( ", ", names.Select( n => n + " = @" + n ) )} WHERE {table}_id = @id", all );
        else
          setId( record, Insert( $"INSERT INTO sims.{table} (person_id, {string.Join( ", ", names )}) VALUES (@person, {string.Join( ", ", names.Select( n => "@" + n ) )})", all ) );
      }
    }

    private static IEnumerable<DataRow> Rows( string table, int personId )
    {
      return Table( $"SELECT * FROM sims.{table} WHERE person_id = @id ORDER BY {table}_id", ( "@id", personId ) ).Rows.Cast<DataRow>();
    }

    private static Nationality nation( object description )
    {
      Nation value = LookupStore.Find<Nation>( description as string );
      return value == null ? null : new Nationality { NationID = value.ID, NationCode = value.Code, NationDesc = value.Description };
    }

    private static T group<T>( object description ) where T : AbstractGroup, new()
    {
      return LookupStore.GetGroups<T>().FirstOrDefault( g => string.Equals( g.Description, description as string, StringComparison.OrdinalIgnoreCase ) );
    }

    private static string describe( object value )
    {
      return ( value as IIDCodeDescriptionEntity )?.Description;
    }

    private static void date( DateTimeAttribute attribute, object value )
    {
      if( value is DateTime date )
        attribute.Value = date;
    }

    private static object date( DateTime value )
    {
      return value == DateTime.MinValue ? null : (object)value;
    }

    private static TEnum status<TEnum>( object value ) where TEnum : struct
    {
      return Enum.TryParse( value as string, out TEnum status ) ? status : default;
    }

    private static DataRow personRow( int personId )
    {
      return Table( "SELECT ethnicity, ethnic_source, religion, home_language, mother_tongue, boarder, traveller FROM sims.person WHERE person_id = @id", ( "@id", personId ) ).Rows.Cast<DataRow>().FirstOrDefault();
    }

    private static void savePersonValues( int personId, object ethnicity, object source, object religion, object language, object motherTongue, object boarder, object traveller )
    {
      Execute( "UPDATE sims.person SET ethnicity = @ethnicity, ethnic_source = @source, religion = @religion, home_language = @language, mother_tongue = @tongue, boarder = @boarder, traveller = @traveller WHERE person_id = @id",
        ( "@ethnicity", describe( ethnicity ) ), ( "@source", describe( source ) ), ( "@religion", describe( religion ) ), ( "@language", describe( language ) ),
        ( "@tongue", describe( motherTongue ) ), ( "@boarder", describe( boarder ) ), ( "@traveller", describe( traveller ) ), ( "@id", personId ) );
    }

    /// <summary>
    /// Fills the application's nationalities, medical events and conditions and the applicant's
    /// ethnicity, religion, languages, boarder and traveller values.
    /// </summary>
    internal static void LoadRecords( int personId, DetailedApplication application )
    {
      foreach( DataRow row in Rows( "nationality", personId ) )
      {
        ApplicationNationality nationality = new ApplicationNationality { ID = (int)row["nationality_id"], IssuingNation = nation( row["nation"] ), PassportNumber = row["passport_number"] as string, NameOnPassport = row["name_on_passport"] as string, VisaNumber = row["visa_number"] as string };
        date( nationality.PassportIssueDateAttribute, row["issue_date"] );
        date( nationality.PassportExpiryDateAttribute, row["expiry_date"] );
        date( nationality.VisaExpiryDateAttribute, row["visa_expiry_date"] );
        application.ApplicationNationalities.Add( nationality );
      }
      foreach( DataRow row in Rows( "medical_event", personId ) )
      {
        ApplicationMedicalEvent medicalEvent = new ApplicationMedicalEvent( application.ID ) { ID = (int)row["medical_event_id"], Event = LookupStore.Find<MedicalEvent>( row["event"] as string ), EventTypeDescription = LookupStore.Find<MedicalEventType>( row["event_type"] as string ) };
        date( medicalEvent.EventDateAttribute, row["event_date"] );
        date( medicalEvent.FollowUpDateAttribute, row["follow_up_date"] );
        application.MedicalEvents.Add( medicalEvent );
      }
      foreach( DataRow row in Rows( "medical_condition", personId ) )
      {
        ApplicationMedicalCondition condition = new ApplicationMedicalCondition( application.ID ) { RecordID = (int)row["medical_condition_id"], Condition = LookupStore.Find<MedicalCondition>( row["condition"] as string ) };
        if( row["information_received_on"] is DateTime received )
          condition.InformationReceivedOn = received;
        application.MedicalConditions.Add( condition );
      }
      DataRow person = personRow( personId );
      if( person == null )
        return;
      application.EthnicityAttribute.Value = group<Ethnicity>( person["ethnicity"] );
      application.EthnicDatasourceAttribute.Value = group<EthnicDataSource>( person["ethnic_source"] );
      application.ReligionAttribute.Value = group<Religion>( person["religion"] );
      application.HomeLanguageAttribute.Value = group<Language>( person["home_language"] );
      application.DFESMotherTongueAttribute.Value = group<Language>( person["mother_tongue"] );
      application.BoarderStatus = group<Boarder>( person["boarder"] );
      application.TravellerStatusAttribute.Value = LookupStore.Find<TravellerType>( person["traveller"] as string );
    }

    /// <summary>
    /// Writes what LoadRecords reads for an application.
    /// </summary>
    internal static void SaveRecords( int personId, DetailedApplication application )
    {
      SaveRows( "nationality", personId, application.ApplicationNationalities.Value.Cast<ApplicationNationality>(), n => n.ID, ( n, id ) => n.ID = id, n => new (string, object)[]
      {
        ( "@nation", n.IssuingNation?.NationDesc ), ( "@passport_number", n.PassportNumber ), ( "@name_on_passport", n.NameOnPassport ), ( "@visa_number", n.VisaNumber ),
        ( "@issue_date", nullable( n.PassportIssueDateAttribute ) ), ( "@expiry_date", nullable( n.PassportExpiryDateAttribute ) ), ( "@visa_expiry_date", nullable( n.VisaExpiryDateAttribute ) )
      } );
      SaveRows( "medical_event", personId, application.MedicalEvents.Value.Cast<ApplicationMedicalEvent>(), e => e.ID, ( e, id ) => e.ID = id, e => new (string, object)[]
      {
        ( "@event", e.Event?.Description ), ( "@event_type", e.EventTypeDescription?.Description ), ( "@event_date", nullable( e.EventDateAttribute ) ), ( "@follow_up_date", nullable( e.FollowUpDateAttribute ) )
      } );
      SaveRows( "medical_condition", personId, application.MedicalConditions.Value.Cast<ApplicationMedicalCondition>(), c => c.RecordID, ( c, id ) => c.RecordID = id, c => new (string, object)[]
      {
        ( "@condition", c.Condition?.Description ), ( "@information_received_on", date( c.InformationReceivedOn ) )
      } );
      savePersonValues( personId, application.EthnicityAttribute.Value, application.EthnicDatasourceAttribute.Value, application.ReligionAttribute.Value, application.HomeLanguageAttribute.Value,
        application.DFESMotherTongueAttribute.Value, application.BoarderStatus, application.TravellerStatusAttribute.Value );
    }

    /// <summary>
    /// Fills the student's nationalities, medical events and conditions and ethnicity, religion,
    /// languages, boarder and traveller values.
    /// </summary>
    internal static void LoadRecords( int personId, Student student )
    {
      foreach( DataRow row in Rows( "nationality", personId ) )
      {
        StudentNationality nationality = new StudentNationality( personId ) { NationalityID = (int)row["nationality_id"], Status = status<NationalityStatus>( row["status"] ), Nationality = nation( row["nation"] ), PassportNumber = row["passport_number"] as string, NameOnPassport = row["name_on_passport"] as string, VisaNumber = row["visa_number"] as string };
        date( nationality.IssueDateAttribute, row["issue_date"] );
        date( nationality.ExpiryDateAttribute, row["expiry_date"] );
        date( nationality.VisaExpiryDateAttribute, row["visa_expiry_date"] );
        student.StudentNationalitys.Add( nationality );
      }
      foreach( DataRow row in Rows( "medical_event", personId ) )
      {
        StudentMedicalEvent medicalEvent = new StudentMedicalEvent { PerMedicalEventId = (int)row["medical_event_id"], Status = MedicalEventStatus.Existing, EventDescription = LookupStore.Find<MedicalEvent>( row["event"] as string ), EventTypeDescription = LookupStore.Find<MedicalEventType>( row["event_type"] as string ) };
        date( medicalEvent.EventDateAttribute, row["event_date"] );
        date( medicalEvent.EventFollowUpAttribute, row["follow_up_date"] );
        student.MedicalEvents.Add( medicalEvent );
      }
      foreach( DataRow row in Rows( "medical_condition", personId ) )
      {
        StudentMedicalCondition condition = new StudentMedicalCondition { RecordID = (int)row["medical_condition_id"], PersonId = personId, Status = status<MedicalConditionStatus>( row["status"] ), ConditionDescription = LookupStore.Find<MedicalCondition>( row["condition"] as string ) };
        date( condition.InformationReceivedOnAttribute, row["information_received_on"] );
        student.MedicalConditions.Add( condition );
      }
      DataRow person = personRow( personId );
      if( person == null )
        return;
      student.EthnicityAttribute.Value = group<Ethnicity>( person["ethnicity"] );
      student.EthnicDatasourceAttribute.Value = group<EthnicDataSource>( person["ethnic_source"] );
      student.ReligionAttribute.Value = group<Religion>( person["religion"] );
      student.HomeLanguageAttribute.Value = group<Language>( person["home_language"] );
      student.DFESMotherTongueAttribute.Value = group<Language>( person["mother_tongue"] );
      student.Boarder = group<Boarder>( person["boarder"] );
      student.TravellerStatusAttribute.Value = LookupStore.Find<TravellerType>( person["traveller"] as string );
    }

    /// <summary>
    /// Writes what LoadRecords reads for a student.
    /// </summary>
    internal static void SaveRecords( int personId, Student student )
    {
      SaveRows( "nationality", personId, student.StudentNationalitys.Value.Cast<StudentNationality>(), n => n.NationalityID, ( n, id ) => n.NationalityID = id, n => new (string, object)[]
      {
        ( "@nation", n.Nationality?.NationDesc ), ( "@status", n.Status.ToString() ), ( "@passport_number", n.PassportNumber ), ( "@name_on_passport", n.NameOnPassport ), ( "@visa_number", n.VisaNumber ),
        ( "@issue_date", nullable( n.IssueDateAttribute ) ), ( "@expiry_date", nullable( n.ExpiryDateAttribute ) ), ( "@visa_expiry_date", nullable( n.VisaExpiryDateAttribute ) )
      } );
      SaveRows( "medical_event", personId, student.MedicalEvents.Value.Cast<StudentMedicalEvent>(), e => e.PerMedicalEventId, ( e, id ) => e.PerMedicalEventId = id, e => new (string, object)[]
      {
        ( "@event", e.EventDescription?.Description ), ( "@event_type", e.EventTypeDescription?.Description ), ( "@event_date", nullable( e.EventDateAttribute ) ), ( "@follow_up_date", nullable( e.EventFollowUpAttribute ) )
      } );
      SaveRows( "medical_condition", personId, student.MedicalConditions.Value.Cast<StudentMedicalCondition>(), c => c.RecordID, ( c, id ) => c.RecordID = id, c => new (string, object)[]
      {
        ( "@condition", c.ConditionDescription?.Description ), ( "@status", c.Status.ToString() ), ( "@information_received_on", nullable( c.InformationReceivedOnAttribute ) )
      } );
      savePersonValues( personId, student.EthnicityAttribute.Value, student.EthnicDatasourceAttribute.Value, student.ReligionAttribute.Value, student.HomeLanguageAttribute.Value,
        student.DFESMotherTongueAttribute.Value, student.Boarder, student.TravellerStatusAttribute.Value );
    }
  }
}
