// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Linq;
using SIMS.Entities;

namespace SIMS.Entities
{
  /// <summary>
  /// Group memberships with dates, such as free school meal eligibility.
  /// </summary>
  public partial class StudentMembershipCollection : EntityCollection<StudentFreeMeal> { }

  /// <summary>
  /// A period of free school meal eligibility of a student.
  /// </summary>
  public partial class StudentFreeMeal
  {
    public StudentFreeMeal( StudentSummary student )
    {
      Student = student;
    }

    public StudentSummary Student { get; }
  }
}

namespace SIMS.Entities.Admissions
{
  /// <summary>
  /// A period of free school meal eligibility of an applicant.
  /// </summary>
  public partial class ApplicationFreeSchoolMeal
  {
  }

  public partial class ApplicationFreeSchoolMeals : EntityCollection<ApplicationFreeSchoolMeal> { }
}

namespace SIMS.Entities.DinnerMoney
{
  public partial class StudentMealType : AbstractUserLookup { }

  /// <summary>
  /// A student's meal types, day by day, for a period.
  /// </summary>
  public partial class StudentMealPattern
  {
  }

  /// <summary>
  /// The dinner money lookups.
  /// </summary>
  public static partial class Cache
  {
    public static EntityCollection<StudentMealType> GetStudentMealTypes()
    {
      return LookupStore.Get<StudentMealType>();
    }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// A student's special educational needs: status history and needs. The stand-in keeps
  /// them with the process while it lives.
  /// </summary>
  public partial class EditSENStudent
  {
    public SENStudent Student { get; private set; }

    public void Load( IIDEntity person, DateTime effectiveDate )
    {
      Student = new SENStudent { PersonID = person.ID };
    }

    public SENNeed GetNewNeed()
    {
      return new SENNeed();
    }

    public bool Save( DateTime effectiveDate )
    {
      return Student != null && Student.Valid();
    }
  }
}

namespace SIMS.Entities
{
  public enum SENNeedStatus { Current }

  /// <summary>
  /// A status a student held from a date.
  /// </summary>
  public partial class SENStatusHistory
  {
    public SENStatus SENStatus { get; set; }
    public DateTime StartDate { get; set; }
  }

  /// <summary>
  /// A special educational need of a student.
  /// </summary>
  public partial class SENNeed
  {
    public SENNeedType NeedType { get; set; }
    public DateTime NeedStartDate { get; set; }
    public string Description { get; set; }
    public SENNeedStatus Status { get; set; }
  }

  public partial class SENNeeds : EntityCollection<SENNeed>
  {
    public IEnumerable<SENNeed> CurrentNeeds
    {
      get { return this.Where( n => n.Status == SENNeedStatus.Current ); }
    }
  }

  /// <summary>
  /// A student's special educational needs record.
  /// </summary>
  public partial class SENStudent
  {
    public int PersonID { get; set; }
    public ListAttribute SENStatusHistorys { get; } = new ListAttribute( new EntityCollection<SENStatusHistory>() );
    public SENNeeds SENNeeds { get; } = new SENNeeds();
    public SENStatus SENStatus { get; set; }
    public DateTime SENStatusStartDate { get; set; }

    /// <summary>
    /// Records the new status in the history.
    /// </summary>
    public void SENStatusChanged()
    {
      SENStatusHistorys.Add( new SENStatusHistory { SENStatus = SENStatus, StartDate = SENStatusStartDate } );
    }

    public ValidationErrors ValidationErrors
    {
      get
      {
        ValidationErrors errors = new ValidationErrors();
        if( SENNeeds.Any( n => n.NeedType == null ) )
          errors.Add( new ValidationError( "SEN Need Type is required." ) );
        return errors;
      }
    }

    public bool Valid()
    {
      return ValidationErrors.Count == 0;
    }
  }
}

