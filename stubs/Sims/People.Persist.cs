// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using SIMS.Entities.DinnerMoney;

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

namespace SIMS.Entities
{
  public partial class StudentSchoolHistory
  {
    /// <summary>
    /// The history's row in the school_history table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }

  public partial class SchoolHistory
  {
    /// <summary>
    /// The history's row in the school_history table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }

  public partial class StudentDisability
  {
    /// <summary>
    /// The disability's row in the disability table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }

  public partial class StudentFreeMeal
  {
    /// <summary>
    /// The period's row in the free_meal table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }

  public partial class InCareMembership
  {
    /// <summary>
    /// The period's row in the care_record table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }

  public partial class CareRecord
  {
    /// <summary>
    /// The period's row in the care_record table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }

  public partial class StudentYoungCarer
  {
    /// <summary>
    /// The period's row in the young_carer table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }
}

namespace SIMS.Entities.Admissions
{
  public partial class ApplicationFreeSchoolMeal
  {
    /// <summary>
    /// The period's row in the free_meal table; -1 until saved.
    /// </summary>
    internal int RecordID { get; set; } = -1;
  }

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
  /// A person's nationalities, medical events and conditions, disabilities, school histories,
  /// free meals, meal patterns (an applicant's meal types are on the application), periods in
  /// care and as a young carer, and ethnicity, religion, languages, boarder and traveller values
  /// (stubs/Sims/sims.records.sql), for students and applicants alike; and their links to
  /// medical practices (the agency_link table).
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

    private static IEnumerable<StudentDisability> loadDisabilities( int personId )
    {
      return Rows( "disability", personId ).Select( row =>
      {
        StudentDisability disability = new StudentDisability( personId ) { RecordID = (int)row["disability_id"], Status = status<StatusEnum>( row["status"] ) };
        disability.StudentDisabilityTypeAttribute.Value = LookupStore.Get<LookUpType>( "StudentDisability" ).FirstOrDefault( d => string.Equals( d.Description, row["disability"] as string, StringComparison.OrdinalIgnoreCase ) );
        disability.CommentAttribute.Value = row["comment"] as string;
        return disability;
      } ).ToList();
    }

    private static void saveDisabilities( int personId, IEnumerable<StudentDisability> disabilities )
    {
      SaveRows( "disability", personId, disabilities, d => d.RecordID, ( d, id ) => d.RecordID = id, d => new (string, object)[]
      {
        ( "@disability", describe( d.StudentDisabilityTypeAttribute.Value ) ), ( "@status", d.Status.ToString() ), ( "@comment", d.CommentAttribute.Value )
      } );
    }

    private static School school( object id )
    {
      return Table( "SELECT * FROM sims.home_school WHERE school_id = @id", ( "@id", id ) ).Rows.Cast<DataRow>().Select( r => new School( r ) ).FirstOrDefault();
    }

    private static void loadFreeMeal( DataRow row, EntityAttribute<Country> country, StringAttribute notes, DateTimeAttribute start, DateTimeAttribute end )
    {
      country.Value = LookupStore.Find<Country>( row["country"] as string );
      notes.Value = row["notes"] as string;
      date( start, row["start_date"] );
      date( end, row["end_date"] );
    }

    private static (string, object)[] freeMealColumns( int baseGroupId, int baseGroupTypeId, EntityAttribute<Country> country, StringAttribute notes, DateTimeAttribute start, DateTimeAttribute end )
    {
      return new (string, object)[]
      {
        ( "@base_group_id", baseGroupId ), ( "@base_group_type_id", baseGroupTypeId ), ( "@country", country.Value?.Description ), ( "@notes", notes.Value ),
        ( "@start_date", start.IsNull ? DateTime.Today : start.Value ), ( "@end_date", nullable( end ) )
      };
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
    /// Fills the application's nationalities, medical events and conditions, disabilities, school
    /// histories, free meals and meal types, care records and medical practices, and the
    /// applicant's ethnicity, religion, languages, boarder and traveller values.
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
      foreach( DataRow row in Rows( "free_meal", personId ) )
      {
        ApplicationFreeSchoolMeal meal = new ApplicationFreeSchoolMeal { RecordID = (int)row["free_meal_id"], State = enumEntityState.Unchanged, BaseGroupID = row["base_group_id"] as int? ?? 0, BaseGroupTypeID = row["base_group_type_id"] as int? ?? 0 };
        loadFreeMeal( row, meal.CountryAttribute, meal.NotesAttribute, meal.StartDateAttribute, meal.EndDateAttribute );
        application.ApplicantFreeSchoolMeals.Add( meal );
      }
      foreach( StudentDisability disability in loadDisabilities( personId ) )
        application.ApplicantDisabilities.Add( disability );
      foreach( DataRow row in Rows( "school_history", personId ) )
      {
        SchoolHistory history = new SchoolHistory { RecordID = (int)row["school_history_id"], School = school( row["school_id"] ), ReasonForLeaving = LookupStore.Find<LeavingReason>( row["leaving_reason"] as string ),
          EnrollmentMode = LookupStore.Get<DFESEnrolmentStatus>().ItemByCode( row["enrolment_status"] as string ), IsCurrentSchool = (bool)row["is_current"] };
        date( history.DateOfArrivalAttribute, row["date_of_arrival"] );
        date( history.DateOfLeavingAttribute, row["date_of_leaving"] );
        history.Keep();
        application.SchoolHistory.Add( history );
      }
      foreach( DataRow row in Rows( "care_record", personId ) )
      {
        string code = row["authority_code"] as string;
        application.CareRecords.Add( new CareRecord
        {
          RecordID = (int)row["care_record_id"], EntityState = enumEntityState.Unchanged, StartDate = row["start_date"] as DateTime? ?? default, EndDate = row["end_date"] as DateTime? ?? default,
          CareAuthority = GroupCache.LEACareAuthoritys.ItemByCode( code ) ?? new LEACareAuthority { Code = code, Description = row["authority"] as string }
        } );
      }
      foreach( AgencyLinkedStudent link in AgencyStore.LoadLinks( "person_id", personId ) )
        application.MedicalPractices.Add( link );
      DataRow meals = Table( "SELECT * FROM sims.application WHERE application_id = @id", ( "@id", application.ID ) ).Rows.Cast<DataRow>().FirstOrDefault();
      if( meals != null )
      {
        application.SundayMealType = LookupStore.Find<StudentMealType>( meals["sunday_meal"] as string );
        application.MondayMealType = LookupStore.Find<StudentMealType>( meals["monday_meal"] as string );
        application.TuesdayMealType = LookupStore.Find<StudentMealType>( meals["tuesday_meal"] as string );
        application.WednesdayMealType = LookupStore.Find<StudentMealType>( meals["wednesday_meal"] as string );
        application.ThursdayMealType = LookupStore.Find<StudentMealType>( meals["thursday_meal"] as string );
        application.FridayMealType = LookupStore.Find<StudentMealType>( meals["friday_meal"] as string );
        application.SaturdayMealType = LookupStore.Find<StudentMealType>( meals["saturday_meal"] as string );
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
      foreach( ApplicationMedicalCondition condition in application.MedicalConditions.Value.Cast<ApplicationMedicalCondition>() )
        DocumentStore.Save( condition );
      SaveRows( "free_meal", personId, application.ApplicantFreeSchoolMeals.Where( m => m.State != enumEntityState.Deleted ), m => m.RecordID, ( m, id ) => m.RecordID = id,
        m => freeMealColumns( m.BaseGroupID, m.BaseGroupTypeID, m.CountryAttribute, m.NotesAttribute, m.StartDateAttribute, m.EndDateAttribute ) );
      saveDisabilities( personId, application.ApplicantDisabilities.Value.Cast<StudentDisability>() );
      SaveRows( "school_history", personId, application.SchoolHistory.Value.Cast<SchoolHistory>(), h => h.RecordID, ( h, id ) => h.RecordID = id, h => new (string, object)[]
      {
        ( "@school_id", h.School?.SchoolId ), ( "@leaving_reason", h.ReasonForLeaving?.Description ), ( "@enrolment_status", h.EnrollmentMode?.Code ), ( "@is_current", h.IsCurrentSchool ),
        ( "@date_of_arrival", nullable( h.DateOfArrivalAttribute ) ), ( "@date_of_leaving", nullable( h.DateOfLeavingAttribute ) )
      } );
      SaveRows( "care_record", personId, application.CareRecords.Where( c => c.EntityState != enumEntityState.Deleted ), c => c.RecordID, ( c, id ) => c.RecordID = id, c => new (string, object)[]
      {
        ( "@authority_code", c.CareAuthority?.Code ), ( "@authority", c.CareAuthority?.Description ), ( "@start_date", date( c.StartDate ) ), ( "@end_date", date( c.EndDate ) )
      } );
      foreach( AgencyLinkedStudent link in application.MedicalPractices.Value.Cast<AgencyLinkedStudent>() )
        AgencyStore.SaveLink( link, personId );
      Execute( "UPDATE sims.application SET sunday_meal = @sunday, monday_meal = @monday, tuesday_meal = @tuesday, wednesday_meal = @wednesday, thursday_meal = @thursday, friday_meal = @friday, saturday_meal = @saturday WHERE application_id = @id",
        ( "@sunday", application.SundayMealType?.Description ), ( "@monday", application.MondayMealType?.Description ), ( "@tuesday", application.TuesdayMealType?.Description ),
        ( "@wednesday", application.WednesdayMealType?.Description ), ( "@thursday", application.ThursdayMealType?.Description ), ( "@friday", application.FridayMealType?.Description ),
        ( "@saturday", application.SaturdayMealType?.Description ), ( "@id", application.ID ) );
      savePersonValues( personId, application.EthnicityAttribute.Value, application.EthnicDatasourceAttribute.Value, application.ReligionAttribute.Value, application.HomeLanguageAttribute.Value,
        application.DFESMotherTongueAttribute.Value, application.BoarderStatus, application.TravellerStatusAttribute.Value );
    }

    /// <summary>
    /// Fills the student's nationalities, medical events and conditions, disabilities, school
    /// histories, free meals, meal patterns, in-care and young carer periods, medical practices
    /// and ethnicity, religion, languages, boarder and traveller values.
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
      foreach( DataRow row in Rows( "free_meal", personId ) )
      {
        StudentFreeMeal meal = new StudentFreeMeal( new StudentSummary( new PersonSummary { ID = personId } ) ) { RecordID = (int)row["free_meal_id"], BaseGroupID = row["base_group_id"] as int? ?? 0, BaseGroupTypeID = row["base_group_type_id"] as int? ?? 0 };
        loadFreeMeal( row, meal.CountryAttribute, meal.NotesAttribute, meal.StartDateAttribute, meal.EndDateAttribute );
        student.AdditionalInformation.FreeMealDetails.Add( meal );
      }
      foreach( StudentDisability disability in loadDisabilities( personId ) )
        student.AdditionalInformation.StudentDisabilities.Add( disability );
      foreach( DataRow row in Rows( "school_history", personId ) )
      {
        StudentSchoolHistory history = new StudentSchoolHistory( personId ) { RecordID = (int)row["school_history_id"], School = school( row["school_id"] ), Status = SchoolHistoryStatus.Saved, Current = (bool)row["is_current"] ? "T" : "F" };
        history.LeavingReasonAttribute.Value = LookupStore.Find<LeavingReason>( row["leaving_reason"] as string );
        history.RollModeAttribute.Value = LookupStore.Get<DFESEnrolmentStatus>().ItemByCode( row["enrolment_status"] as string );
        date( history.DOAAttribute, row["date_of_arrival"] );
        date( history.DOLAttribute, row["date_of_leaving"] );
        student.SchoolHistories.Add( history );
      }
      foreach( DataRow row in Rows( "meal_pattern", personId ) )
      {
        StudentMealPattern pattern = new StudentMealPattern
        {
          DateRangeID = (int)row["meal_pattern_id"], Status = status<StatusEnum>( row["status"] ), MondayMealType = LookupStore.Find<StudentMealType>( row["monday"] as string ),
          TuesdayMealType = LookupStore.Find<StudentMealType>( row["tuesday"] as string ), WednesdayMealType = LookupStore.Find<StudentMealType>( row["wednesday"] as string ),
          ThursdayMealType = LookupStore.Find<StudentMealType>( row["thursday"] as string ), FridayMealType = LookupStore.Find<StudentMealType>( row["friday"] as string )
        };
        date( pattern.StartDateAttribute, row["start_date"] );
        date( pattern.EndDateAttribute, row["end_date"] );
        student.MealPatterns.Add( pattern );
      }
      foreach( DataRow row in Rows( "care_record", personId ) )
      {
        InCareMembership inCare = new InCareMembership { RecordID = (int)row["care_record_id"], BaseGroupID = -1, MemBaseGroup = new BaseGroup { Description = row["authority"] as string },
          StartDate = row["start_date"] as DateTime? ?? default, EndDate = row["end_date"] as DateTime? ?? default };
        inCare.MemBaseGroup.GroupCodeAttribute.Value = row["authority_code"] as string;
        student.AdditionalInformation.InCareDetails.Add( inCare );
      }
      foreach( DataRow row in Rows( "young_carer", personId ) )
      {
        StudentYoungCarer carer = new StudentYoungCarer( personId, InformationDomainEnum.StudentYoungCarer ) { RecordID = (int)row["young_carer_id"], Status = status<StatusEnum>( row["status"] ) };
        carer.CommentAttribute.Value = row["comment"] as string;
        date( carer.StartDateAttribute, row["start_date"] );
        date( carer.EndDateAttribute, row["end_date"] );
        student.AdditionalInformation.StudentYoungCarers.Add( carer );
      }
      foreach( AgencyLinkedStudent link in AgencyStore.LoadLinks( "person_id", personId ) )
        student.MedicalPractises.Add( link );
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
      foreach( StudentMedicalCondition condition in student.MedicalConditions.Value.Cast<StudentMedicalCondition>() )
        DocumentStore.Save( condition );
      SaveRows( "free_meal", personId, student.AdditionalInformation.FreeMealDetails, m => m.RecordID, ( m, id ) => m.RecordID = id,
        m => freeMealColumns( m.BaseGroupID, m.BaseGroupTypeID, m.CountryAttribute, m.NotesAttribute, m.StartDateAttribute, m.EndDateAttribute ) );
      saveDisabilities( personId, student.AdditionalInformation.StudentDisabilities );
      SaveRows( "school_history", personId, student.SchoolHistories.Value.Cast<StudentSchoolHistory>(), h => h.RecordID, ( h, id ) => h.RecordID = id, h => new (string, object)[]
      {
        ( "@school_id", h.School?.SchoolId ), ( "@leaving_reason", h.LeavingReasonAttribute.Value?.Description ), ( "@enrolment_status", h.RollModeAttribute.Value?.Code ), ( "@is_current", h.Current == "T" ),
        ( "@date_of_arrival", nullable( h.DOAAttribute ) ), ( "@date_of_leaving", nullable( h.DOLAttribute ) )
      } );
      SaveRows( "meal_pattern", personId, student.MealPatterns.Value.Cast<StudentMealPattern>(), p => p.DateRangeID, ( p, id ) => p.DateRangeID = id, p => new (string, object)[]
      {
        ( "@status", p.Status.ToString() ), ( "@monday", p.MondayMealType?.Description ), ( "@tuesday", p.TuesdayMealType?.Description ), ( "@wednesday", p.WednesdayMealType?.Description ),
        ( "@thursday", p.ThursdayMealType?.Description ), ( "@friday", p.FridayMealType?.Description ), ( "@start_date", p.StartDateAttribute.IsNull ? DateTime.Today : p.StartDate ), ( "@end_date", nullable( p.EndDateAttribute ) )
      } );
      SaveRows( "care_record", personId, student.AdditionalInformation.InCareDetails, c => c.RecordID, ( c, id ) => c.RecordID = id, c => new (string, object)[]
      {
        ( "@authority_code", c.MemBaseGroup?.GroupCodeAttribute.Value ), ( "@authority", c.MemBaseGroup?.Description ), ( "@start_date", date( c.StartDate ) ), ( "@end_date", date( c.EndDate ) )
      } );
      SaveRows( "young_carer", personId, student.AdditionalInformation.StudentYoungCarers, c => c.RecordID, ( c, id ) => c.RecordID = id, c => new (string, object)[]
      {
        ( "@status", c.Status.ToString() ), ( "@comment", c.CommentAttribute.Value ), ( "@start_date", nullable( c.StartDateAttribute ) ), ( "@end_date", nullable( c.EndDateAttribute ) )
      } );
      foreach( AgencyLinkedStudent link in student.MedicalPractises.Value.Cast<AgencyLinkedStudent>() )
        AgencyStore.SaveLink( link, personId );
      savePersonValues( personId, student.EthnicityAttribute.Value, student.EthnicDatasourceAttribute.Value, student.ReligionAttribute.Value, student.HomeLanguageAttribute.Value,
        student.DFESMotherTongueAttribute.Value, student.Boarder, student.TravellerStatusAttribute.Value );
    }
  }
}
