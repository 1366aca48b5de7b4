// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Linq;
using SIMS.Entities;

namespace SIMS.Entities
{
  public enum UserMessageEventEnum { err }

  /// <summary>
  /// A message the MIS gives its user, such as the reason a save failed.
  /// </summary>
  public partial class UserMessageEventArgs : EventArgs
  {
    public UserMessageEventArgs( UserMessageEventEnum messageType, string message )
    {
      MessageType = messageType;
      Message = message;
    }

    public UserMessageEventEnum MessageType { get; }
    public string Message { get; }
  }

  public delegate void UserMessageHandler( object sender, UserMessageEventArgs args );

  public static partial class Cache
  {
    /// <summary>
    /// Raised with each message for the user.
    /// </summary>
    public static event UserMessageHandler ShowUserMessage;

    /// <summary>
    /// The latest date the database holds; an open-ended period runs to it.
    /// </summary>
    public static DateTime DBMaxDate
    {
      get { return new DateTime( 9999, 12, 31 ); }
    }

    internal static void RaiseUserMessage( UserMessageEventEnum type, string message )
    {
      ShowUserMessage?.Invoke( null, new UserMessageEventArgs( type, message ) );
    }
  }

  public static partial class SystemConfigurationCache
  {
    /// <summary>
    /// The part of the United Kingdom the school is in ("ENG", "WAL", "NI", ...): the region.
    /// </summary>
    public static string LocaleCode
    {
      get { return ExtendedRegionCode; }
    }
  }

  public enum ParentalAddresseeFormatType { Default, Initials }
  public enum ContactAddresseeFormat { TitleInitialAndSurname, TitleAndSurname }

  /// <summary>
  /// The generic lookups: genders, titles, countries, nations, relation types, ... (the lookup
  /// table), read when first used after Populate.
  /// </summary>
  public partial class LookupCache
  {
    public static bool Initialised { get; protected set; }

    public static EntityCollection<Gender> Genders { get { return LookupStore.Get<Gender>(); } }
    public static EntityCollection<Title> Titles { get { return LookupStore.Get<Title>(); } }
    public static EntityCollection<Country> Countries { get { return LookupStore.Get<Country>(); } }
    public static EntityCollection<Nation> Nations { get { return LookupStore.Get<Nation>(); } }
    public static EntityCollection<MedicalEvent> MedicalEvents { get { return LookupStore.Get<MedicalEvent>(); } }
    public static EntityCollection<MedicalEventType> MedicalEventTypes { get { return LookupStore.Get<MedicalEventType>(); } }
    public static EntityCollection<ParentalConsent> ParentalConsents { get { return LookupStore.Get<ParentalConsent>(); } }
    public static EntityCollection<DFESEnrolmentStatus> DFESEnrolmentStatuses { get { return LookupStore.Get<DFESEnrolmentStatus>(); } }

    public static EntityCollection<MedicalCondition> GetMedicalConditions() { return LookupStore.Get<MedicalCondition>(); }
    public static EntityCollection<RelationType> GetRelationTypes() { return LookupStore.Get<RelationType>(); }
    public static EntityCollection<ContactPrioritySource> GetContactPrioritySources() { return LookupStore.Get<ContactPrioritySource>(); }
    public static EntityCollection<JobTitle> GetJobTitles() { return LookupStore.Get<JobTitle>(); }
    public static EntityCollection<LeavingReason> GetLeavingReasons() { return LookupStore.Get<LeavingReason>(); }

    /// <summary>
    /// The enrolment statuses that are active.
    /// </summary>
    public static EntityCollection<DFESEnrolmentStatus> GetCurrentEnrolmentStatuses()
    {
      return new EntityCollection<DFESEnrolmentStatus>( DFESEnrolmentStatuses.Where( s => s.Active ) );
    }
  }

  /// <summary>
  /// The lookups of people's addresses, telephones and e-mails.
  /// </summary>
  public partial class PersonCache
  {
    public static EntityCollection<AddressType> AddressTypes { get { return LookupStore.Get<AddressType>(); } }
    public static EntityCollection<TelephoneLocation> TelephoneLocations { get { return LookupStore.Get<TelephoneLocation>(); } }
    public static EntityCollection<TelephoneDevice> TelephoneDevices { get { return LookupStore.Get<TelephoneDevice>(); } }
  }

  /// <summary>
  /// A type of group, such as free meal eligibility.
  /// </summary>
  public partial class BaseGroupType : AbstractDataLookup { }

  /// <summary>
  /// The group lists and the lookups kept with them.
  /// </summary>
  public partial class GroupCache
  {
    public static bool Initialised { get; protected set; }

    public static EntityCollection<NationalCurriculumYear> NationalCurriculumYears { get { return GroupStore.Get<NationalCurriculumYear>(); } }
    public static EntityCollection<AttendanceMode> AttendanceModes { get { return LookupStore.Get<AttendanceMode>(); } }
    public static EntityCollection<BaseGroupType> BaseGroupTypes { get { return LookupStore.Get<BaseGroupType>(); } }
    public static EntityCollection<Boarder> Boarders { get { return LookupStore.GetGroups<Boarder>(); } }
    public static EntityCollection<Language> DFESMotherTongues { get { return LookupStore.GetGroups<Language>(); } }
    public static EntityCollection<Language> Languages { get { return LookupStore.GetGroups<Language>(); } }
    public static EntityCollection<DietaryNeed> DietaryNeeds { get { return LookupStore.GetGroups<DietaryNeed>(); } }
    public static EntityCollection<EthnicDataSource> EthnicDataSources { get { return LookupStore.GetGroups<EthnicDataSource>(); } }
    public static EntityCollection<Ethnicity> Ethnicities { get { return LookupStore.GetGroups<Ethnicity>(); } }
    public static EntityCollection<LEACareAuthority> LEACareAuthoritys { get { return LookupStore.Get<LEACareAuthority>(); } }
    public static EntityCollection<Meal> Meals { get { return LookupStore.GetGroups<Meal>(); } }
    public static EntityCollection<ParamedicalSupport> ParamedicalSupports { get { return LookupStore.GetGroups<ParamedicalSupport>(); } }
    public static EntityCollection<Religion> Religions { get { return LookupStore.GetGroups<Religion>(); } }
    public static EntityCollection<Route> Routes { get { return LookupStore.GetGroups<Route>(); } }
    public static EntityCollection<SENStatus> SENStatuses { get { return LookupStore.GetGroups<SENStatus>(); } }
    public static EntityCollection<Travel> Travels { get { return LookupStore.GetGroups<Travel>(); } }

    public static EntityCollection<DFESEal> GetDFESEals() { return LookupStore.GetGroups<DFESEal>(); }
    public static EntityCollection<LanguageSource> GetLanguageSources() { return LookupStore.GetGroups<LanguageSource>(); }
  }

  /// <summary>
  /// The student lookups and the school's student settings.
  /// </summary>
  public partial class StudentCache
  {
    public static bool Initialised { get; protected set; }

    public static EntityCollection<EnglishProficiency> ProficiencyEnglishCollection { get { return LookupStore.Get<EnglishProficiency>(); } }
    public static EntityCollection<SpeakWelsh> SpeakWelshs { get { return LookupStore.Get<SpeakWelsh>(); } }
    public static EntityCollection<WalesHomeWelsh> WalesHomeWelshs { get { return LookupStore.Get<WalesHomeWelsh>(); } }
    public static EntityCollection<WalesParentsWelsh> WalesParentsWelshs { get { return LookupStore.Get<WalesParentsWelsh>(); } }
    public static EntityCollection<WalesSiblingsWelsh> WalesSiblingsWelshs { get { return LookupStore.Get<WalesSiblingsWelsh>(); } }
    public static EntityCollection<WalesTaughtWelsh> WalesTaughtWelshs { get { return LookupStore.Get<WalesTaughtWelsh>(); } }
    public static EntityCollection<WalesWelshDataSource> WalesWelshDataSources { get { return LookupStore.Get<WalesWelshDataSource>(); } }
    public static EntityCollection<TravellerType> TravellerTypes { get { return LookupStore.Get<TravellerType>(); } }
    public static EntityCollection<TravellerDataSource> TravellerDataSources { get { return LookupStore.Get<TravellerDataSource>(); } }

    public static EntityCollection<NationalIdentity> GetNationalIdentitys() { return LookupStore.Get<NationalIdentity>(); }
    public static EntityCollection<ServiceChildrenEducationIndicator> GetServiceChildrenEducationIndicators() { return LookupStore.Get<ServiceChildrenEducationIndicator>(); }
    public static EntityCollection<LookUpType> GetStudentDisabilities() { return LookupStore.Get<LookUpType>( "StudentDisability" ); }
    public static EntityCollection<Country> GetCountryUks() { return LookupStore.Get<Country>(); }

    /// <summary>
    /// The school's country: the first of the countries.
    /// </summary>
    public static Country GetDefaultCountry()
    {
      return LookupStore.Get<Country>().FirstOrDefault();
    }

    /// <summary>
    /// The free meal eligibility group.
    /// </summary>
    public static int FreeMealsBaseGroupID
    {
      get { return BaseGroupTypes.ItemByCode( "FreeMeal" )?.ID ?? 0; }
    }

    private static EntityCollection<BaseGroupType> BaseGroupTypes
    {
      get { return LookupStore.Get<BaseGroupType>(); }
    }

    /// <summary>
    /// The school's addressee formats (system_configuration), read at sign-in by MaintainCache.
    /// </summary>
    public static ParentalAddresseeFormatType ParentalAddresseeFormat { get; internal set; }
    public static ContactAddresseeFormat ContactAddresseeFormat { get; internal set; }
  }

  public partial class ServiceChildrenEducationIndicator : AbstractDataLookup { }

  /// <summary>
  /// A value of a user lookup list, such as a disability.
  /// </summary>
  public partial class LookUpType : AbstractDataLookup { }

  /// <summary>
  /// The contact lookups.
  /// </summary>
  public partial class ContactCache
  {
    public static bool Initialised { get; protected set; }

    public static EntityCollection<ContactHomeLanguage> ContactHomeLanguages { get { return LookupStore.Get<ContactHomeLanguage>(); } }
    public static EntityCollection<Occupation> Occupations { get { return LookupStore.Get<Occupation>(); } }
  }

  /// <summary>
  /// The special educational needs lookups.
  /// </summary>
  public partial class SENCache
  {
    public static bool Initialised { get; protected set; }

    public static EntityCollection<SENNeedType> SENNeedTypes { get { return LookupStore.Get<SENNeedType>(); } }
  }

  /// <summary>
  /// The entity types user defined fields are held on.
  /// </summary>
  public partial class UDFCache
  {
    public static bool Initialised { get; protected set; }

    public static EntityCollection<RootEntityType> GetRootEntityTypes() { return LookupStore.Get<RootEntityType>(); }
    public static EntityCollection<SubEntityType> GetSubEntityTypes() { return LookupStore.Get<SubEntityType>(); }
  }

  public partial class PerformanceCache
  {
    public static bool Initialised { get; protected set; }
  }

  public partial class DocManagementCache
  {
  }
}

namespace SIMS.Processes
{
  // Each cache's Populate (Repopulate, Refresh) makes the next use of its lists read them again.

  public partial class LookupCache : SIMS.Entities.LookupCache
  {
    public static void Populate() { LookupStore.Clear(); Initialised = true; }
    public static void Repopulate() { Populate(); }
  }

  public partial class GroupCache : SIMS.Entities.GroupCache
  {
    public static void Populate() { LookupStore.Clear(); Initialised = true; }
    public static void Repopulate() { Populate(); }
  }

  public partial class StudentCache : SIMS.Entities.StudentCache
  {
    public static void Populate() { LookupStore.Clear(); Initialised = true; }
    public static void Repopulate() { Populate(); }
  }

  public partial class ContactCache : SIMS.Entities.ContactCache
  {
    public static void Populate() { LookupStore.Clear(); Initialised = true; }
    public static void Repopulate() { Populate(); }
  }

  public partial class SENCache : SIMS.Entities.SENCache
  {
    public static void Populate() { LookupStore.Clear(); Initialised = true; }
    public static void Repopulate() { Populate(); }
  }

  public partial class UDFCache : SIMS.Entities.UDFCache
  {
    public static void Populate() { Initialised = true; }
    public static void Repopulate() { Populate(); }
  }

  public partial class DocManagementCache : SIMS.Entities.DocManagementCache
  {
    public static void Populate() { LookupStore.Clear(); Initialised = true; }
    public static void Refresh() { Populate(); }
  }

  public partial class PerformanceCache : SIMS.Entities.PerformanceCache
  {
    public static void Populate() { Initialised = true; }
    public static void RePopulate() { Populate(); }
  }
}
