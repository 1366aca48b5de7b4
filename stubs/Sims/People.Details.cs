// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Linq;
using SIMS.Processes;

namespace SIMS.Entities
{
  // The lookups of a person's details (the lookup table, by class name).
  public partial class Nation : AbstractDataLookup { }
  public partial class Ethnicity : AbstractGroup { }
  public partial class EthnicDataSource : AbstractGroup { }
  public partial class Religion : AbstractGroup { }
  public partial class Language : AbstractGroup { }
  public partial class LanguageSource : AbstractGroup { }
  public partial class DFESEal : AbstractGroup { }
  public partial class Meal : AbstractGroup { }
  public partial class DietaryNeed : AbstractGroup { }
  public partial class ParamedicalSupport : AbstractGroup { }
  /// <summary>
  /// A medical condition; SimsId is its ID.
  /// </summary>
  public partial class MedicalCondition : AbstractDataLookup
  {
    public int SimsId
    {
      get { return ID; }
    }
  }

  /// <summary>
  /// A medical event; its type is the medical event type whose code is the event's code before
  /// the first "/" (or the first type).
  /// </summary>
  public partial class MedicalEvent : AbstractDataLookup
  {
    public int MedicalEventTypeId
    {
      get
      {
        string type = Code?.Split( '/' )[0];
        MedicalEventType eventType = LookupStore.Get<MedicalEventType>().ItemByCode( type ) ?? LookupStore.Get<MedicalEventType>().FirstOrDefault();
        return eventType?.ID ?? 0;
      }
    }
  }
  public partial class MedicalEventType : AbstractDataLookup { }
  public partial class ParentalConsent : AbstractDataLookup { }
  public partial class Boarder : AbstractGroup { }
  public partial class Travel : AbstractGroup { }
  public partial class Route : AbstractGroup { }
  public partial class LeavingReason : AbstractDataLookup { }
  public partial class EnglishProficiency : AbstractDataLookup { }
  public partial class NationalIdentity : AbstractDataLookup { }
  public partial class SpeakWelsh : AbstractDataLookup { }
  public partial class WalesWelshDataSource : AbstractDataLookup { }
  public partial class WalesTaughtWelsh : AbstractDataLookup { }
  public partial class WalesSiblingsWelsh : AbstractDataLookup { }
  public partial class WalesParentsWelsh : AbstractDataLookup { }
  public partial class WalesHomeWelsh : AbstractDataLookup { }
  public partial class JobTitle : AbstractDataLookup { }
  public partial class LEACareAuthority : AbstractDataLookup { }
  public partial class SENStatus : AbstractGroup { }
  public partial class SENNeedType : AbstractDataLookup { }
  public partial class LocalAuthority : AbstractDataLookup { }
  public partial class TravellerType : AbstractDataLookup { }
  public partial class TravellerDataSource : AbstractDataLookup { }

  public partial class DietaryNeeds : EntityCollection<DietaryNeed> { }
  public partial class ParamedicalSupports : EntityCollection<ParamedicalSupport> { }
  public partial class ParentalConsents : EntityCollection<ParentalConsent> { }
  public partial class Travels : EntityCollection<Travel> { }

  /// <summary>
  /// A nation given as its ID, code and description, as a country of birth or issuing nation.
  /// </summary>
  public partial class Nationality
  {
    public int NationID { get; set; }
    public string NationCode { get; set; }
    public string NationDesc { get; set; }

    public override string ToString()
    {
      return NationDesc;
    }
  }

  /// <summary>
  /// New entities' temporary IDs: negative, until saved.
  /// </summary>
  public static partial class IDFactory
  {
    private static int next;

    public static int GetID()
    {
      return System.Threading.Interlocked.Decrement( ref next );
    }
  }
}
