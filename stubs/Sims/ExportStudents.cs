// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;

namespace SIMS.Entities
{
  /// <summary>
  /// A student's details as the export of students reads them: the residences as an address
  /// collection, the dietary needs and service children indicator as attributes.
  /// </summary>
  public partial class Student
  {
    public EntityCollection<PersonAddress> AddressCollection
    {
      get { return StudAddresses; }
    }

    public ListAttribute DietaryNeedsAttribute
    {
      get { return new ListAttribute( MedicalDetails.DietaryNeeds ); }
    }

    public EntityAttribute ServiceChildrenEducationAttribute
    {
      get { return AdditionalInformation.ServiceChildrenEducationIndicatorsAttribute; }
    }
  }

  public partial class StudentSummary
  {
    /// <summary>
    /// A copy of another line of the browse.
    /// </summary>
    public StudentSummary( StudentSummary student ) : this( (PersonSummary)student )
    {
      AdmissionNumber = student.AdmissionNumber;
      RegGroup = student.RegGroup;
      YearGroup = student.YearGroup;
      YTI = student.YTI;
      House = student.House;
    }
  }

  public partial class StudentCulturalDetails
  {
    public Language CurrentMotherTongue { get; set; }

    /// <summary>
    /// The name of the country of birth.
    /// </summary>
    public StringAttribute CountryOfBirthNameAttribute
    {
      get { return new StringAttribute { Value = CountryOfBirth?.NationDesc }; }
    }
  }

  public partial class StudentFreeMeal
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

  public partial class StudentYoungCarer
  {
    public string Comment
    {
      get { return CommentAttribute.Value; }
    }
  }

  public partial class StudentSchoolHistory
  {
    /// <summary>
    /// "T" for the school the student attends now, else "F".
    /// </summary>
    public string Current { get; set; } = "F";

    public LeavingReason LeavingReason
    {
      get { return LeavingReasonAttribute.Value; }
    }
  }
}
