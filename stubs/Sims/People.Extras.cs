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
  public partial class StudentMealType : AbstractDataLookup { }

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
  /// A student's special educational needs: status history and needs.
  /// </summary>
  public partial class EditSENStudent
  {
  }

  /// <summary>
  /// Finds local authorities.
  /// </summary>
  public partial class BrowseLEA
  {
  }

  /// <summary>
  /// Finds schools.
  /// </summary>
  public partial class SchoolsBrowse
  {
  }
}
