/*
 * Creates and updates Comment-type aspects in the school database and imports each student's
 * transition values as results against them. The constructor loads every Comment aspect into
 * SimsAspects, and CreateNewAspect and UpdateAspect check names and column headings against that
 * list before SaveAspect writes the aspect back and stores its id on the item. SyncTransitionData
 * then turns a student's items into an XML fragment through GenerateXml and sends it to the result
 * import stored procedure inside a transaction. Failures are recorded as messages on each item's
 * or student's SyncResult rather than thrown, so callers read the outcome from those results.
 */
namespace SIMS.Processes
{
  using GalroLin.Helpers;
  using static GalroLin.Helpers.Enums;
  using GalroLin.Models.App;
  using GalroLin.Models.Sims;
  using GalroLin.Processes.Common;
  using Common.Extensions;
  using static Common.Shared.SharedEnums;
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.SqlClient;
  using System.Linq;
  using System.Text;
  using System.Xml;
  
  public sealed class ImportTransitionDataProcess : ProcessBase
  {
    /// <summary>
    /// Only aspects of type Comment are loaded, so the uniqueness checks in CreateNewAspect and
    /// UpdateAspect never see names or headings held by aspects of other types.
    /// </summary>
    private const string GET_ALL_ASPECTS_QUERY = "SELECT aspect_id, aspect_name, column_heading, aspect_description FROM sims.rpt_vix_asm_Aspect_710 WHERE aspect_type = 'Comment'";
    private const string ASPECT_TYPE_CODE_COMMENT = "C";

    /// <summary>
    /// The constructor leaves this null; it must be assigned before GenerateXml handles a student
    /// that has an application id but no student id.
    /// </summary>
    public List<ExportableApplication> SimsApplications;
    /// <summary>
    /// Collects items whose matched aspect exists but is not a Comment aspect; UpdateAspect adds to
    /// it, and nothing here reads it.
    /// </summary>
    public List<TransitionDataItem> InvalidTransitionDataItems { get; }
    public List<Student> Students { get; set; }
    public List<SimsAspect> SimsAspects { get; set; }

    public ImportTransitionDataProcess()
      : base()
    {
      // Security checking is switched off and the caches are filled before GetAllAspects queries
      // the database.
      Entities.Cache.EnhancedSecurityChecking = false;
      SimsHelpers.PopulateCaches();

      this.InvalidTransitionDataItems = new List<TransitionDataItem>();
      this.Students = new List<Student>();

      GetAllAspects();
    }

    public void GetAllAspects()
    {
      // Reset first so the list is empty, never null, when the query returns no rows or throws.
      SimsAspects = new List<SimsAspect>();

      try
      {
        var cmd = this.createDatabaseCommandDynamicSQL(GET_ALL_ASPECTS_QUERY);
        cmd.CommandType = CommandType.Text;
        // A 360-second timeout, the same as every other command built in this class.
        cmd.CommandTimeout = 360;
        var aspectDt = Entities.Cache.CurrentDatabase.RetrieveDataTable(cmd, false);

        if (aspectDt.Rows.Count == 0)
        {
          return;
        }

        this.SimsAspects =
          aspectDt.AsEnumerable()
            .Select(row => new SimsAspect
            {
              SimsId = row.Field<int>("aspect_id"),
              Name = row.Field<string>("aspect_name"),
              ColumnHeading = row.Field<string>("column_heading"),
              Description = row.Field<string>("aspect_description"),
            })
            .ToList();

      }
      catch (Exception e)
      {
        // A failed load is only logged, so SimsAspects stays empty and every later uniqueness
        // check finds no clash.
        Common.Log.Debug(e.Message, e, LogLevel.FULL);
      }
    }

    /// <summary>
    /// Checks run in a fixed order: missing name, duplicate name, duplicate column heading, then
    /// the required prefix. The first failure adds one validation error and stops, so an item never
    /// carries more than one of these errors.
    /// </summary>
    public void CreateNewAspect(TransitionDataItem transitionDataItem)
    {
      if (transitionDataItem.AspectName == null)
      {
        var msg = "Create Aspect: The aspect name of '" + transitionDataItem.Question
                  + "' cannot be empty";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.CreateAspect,
            AnalyticTypes.ValidationError));
        return;
      }

      // The name comparison is exact and case-sensitive, so "Pelvania.Maths" does not clash with
      // an existing "pelvania.maths".
      if (SimsAspects.Any(a => a.Name == transitionDataItem.AspectName))
      {
        var msg = "Create Aspect: The aspect name of '" + transitionDataItem.AspectName
                  + "' is not unique in SIMS";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.CreateAspect,
            AnalyticTypes.ValidationError));
        return;
      }

      if (SimsAspects.Any(a => a.ColumnHeading == transitionDataItem.ColumnHeading))
      {
        var msg = "Create Aspect: The column heading of '" + transitionDataItem.AspectName
                  + "' is not unique in SIMS";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.CreateAspect,
            AnalyticTypes.ValidationError));
        return;
      }

      // Both the name and the literal prefix pass through ToLowerTrim before the StartsWith test.
      if (!transitionDataItem.AspectName.ToLowerTrim().StartsWith("pelvania.".ToLowerTrim()))
      {
        var msg = "Create Aspect: The aspect name of '" + transitionDataItem.AspectName
                  + "' must start with: pelvania.";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.CreateAspect,
            AnalyticTypes.ValidationError));
        return;
      }

      // The aspect name is used for the default name, the description and the default description
      // alike, and the aspect is always created active with an empty performance category
      // collection.
      var aspect = new MaintainAspect
      {
        AspectEntity = new Entities.ASMAspect
        {
          DefaultName = transitionDataItem.AspectName.SetDefaultWhenNull("").Trim(),
          Description = transitionDataItem.AspectName.SetDefaultWhenNull("").Trim(),
          DefaultDescription = transitionDataItem.AspectName.SetDefaultWhenNull("").Trim(),
          ColumnHeader = transitionDataItem.ColumnHeading.SetDefaultWhenNull("").Trim(),
          AspectTypeCode = ASPECT_TYPE_CODE_COMMENT,
          Active = true,
          AspectPerformanceCategorys = new Entities.PerformanceCategorys()
        }
      };

      SaveAspect(aspect, transitionDataItem, AnalyticCategories.CreateAspect);
    }

    /// <summary>
    /// Follows the same check order as CreateNewAspect, but it loads the stored aspect by AspectId,
    /// refuses aspects that are not of type Comment, and then overwrites its fields.
    /// </summary>
    public void UpdateAspect(TransitionDataItem transitionDataItem)
    {
      if (transitionDataItem.AspectName == null)
      {
        var msg = "Update Aspect: The aspect name of '" + transitionDataItem.Question
                  + "' cannot be empty";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.UpdateAspect,
            AnalyticTypes.ValidationError));
        return;
      }

      // The aspect being updated is excluded by id. With AspectId 12 named "pelvania.x", an
      // existing aspect 12 with that name passes, while an aspect 15 with the same name fails.
      if (SimsAspects.Any(a => a.Name == transitionDataItem.AspectName
                               && a.SimsId != transitionDataItem.AspectId))
      {
        var msg = "Update Aspect: The aspect name of '" + transitionDataItem.AspectName
                  + "' is not unique in SIMS";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.UpdateAspect,
            AnalyticTypes.ValidationError));
        return;
      }

      if (SimsAspects.Any(a => a.ColumnHeading == transitionDataItem.ColumnHeading
                               && a.SimsId != transitionDataItem.AspectId))
      {
        var msg = "Update Aspect: The column heading of '" + transitionDataItem.AspectName
                  + "' is not unique in SIMS";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.UpdateAspect,
            AnalyticTypes.ValidationError));
        return;
      }

      if (!transitionDataItem.AspectName.ToLowerTrim().StartsWith("pelvania.".ToLowerTrim()))
      {
        var msg = "Update Aspect: The aspect name of '" + transitionDataItem.AspectName
                  + "' must start with: pelvania.";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.UpdateAspect,
            AnalyticTypes.ValidationError));
        return;
      }

      var aspect = new MaintainAspect();
      try
      {
        // Populate adds its own error before returning null, so the null branch below leaves two
        // errors on the item.
        aspect.AspectEntity = Populate(new Entities.ASMAspectSummary { ID = transitionDataItem.AspectId.ToInt() }, transitionDataItem);
        if (aspect.AspectEntity == null)
        {
          var msg = "Update Aspect: Cannot find aspect: '" + transitionDataItem.AspectName
                    + "' in SIMS database";
          transitionDataItem.SyncResult.Errors
            .Add(new Error(msg, AnalyticCategories.UpdateAspect,
              AnalyticTypes.ValidationError));
          return;
        }

        // Make sure that you can only update Textbox (Comment) type aspects
        if (aspect.AspectEntity.AspectTypeCode != ASPECT_TYPE_CODE_COMMENT)
        {
          // The item is both listed as invalid and given an error, and the update stops before any
          // field is changed.
          this.InvalidTransitionDataItems.Add(transitionDataItem);
          var msg = string.Format("Update Aspect: System tried to match existing aspect '{0}' by id '{1}' and that Aspect in SIMS.",
                        transitionDataItem.AspectName, transitionDataItem.AspectId)
                    + Environment.NewLine
                    + "However its type is not Comment so the Admissions+ SIMS App cannot update its data." + Environment.NewLine
                    + "To fix this, please click on 'FIX ASPECTS NOT FOUND IN SIMS' button at the bottom and try to import the transition data again";

          transitionDataItem.SyncResult.Errors
            .Add(new Error(msg, AnalyticCategories.UpdateAspect,
              AnalyticTypes.ValidationError));
          return;
        }
      }
      catch (Exception e)
      {
        // Exceptions from Populate are caught inside it, so this catch only sees failures from the
        // id conversion or from the code that follows.
        var msg = "Update Aspect: Cannot populate aspect data: '" + transitionDataItem.AspectName
                  + "'";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.UpdateAspect,
            AnalyticTypes.ObjectNotFoundOrDeleted, e));
        return;
      }

      // As in CreateNewAspect, the name fills the default name, the description and the default
      // description, and the aspect is forced active and of type Comment.
      aspect.AspectEntity.DefaultName = transitionDataItem.AspectName.SetDefaultWhenNull("").Trim();
      ((Entities.ASMAspectSummary)aspect.AspectEntity).Description = transitionDataItem.AspectName.SetDefaultWhenNull("").Trim();
      aspect.AspectEntity.DefaultDescription = transitionDataItem.AspectName.SetDefaultWhenNull("").Trim();
      ((Entities.ASMAspectSummary)aspect.AspectEntity).ColumnHeader = transitionDataItem.ColumnHeading.SetDefaultWhenNull("").Trim();
      ((Entities.ASMAspectSummary)aspect.AspectEntity).Active = true;
      aspect.AspectEntity.AspectTypeCode = ASPECT_TYPE_CODE_COMMENT;

      // This must be set to empty otherwise SIMS will automatically add the new Maths category into this existing Aspect (incorrect behaviour)
      aspect.AspectEntity.AspectPerformanceCategorys = new Entities.PerformanceCategorys();

      // SaveAspect sets AspectId from the entity after saving, which for an update is the id that
      // was loaded.
      SaveAspect(aspect, transitionDataItem, AnalyticCategories.UpdateAspect);
    }

    /// <summary>
    /// Validates the aspect, saves it and records the outcome on the item. The category decides
    /// only the message prefix and the category attached to each error.
    /// </summary>
    private void SaveAspect(MaintainAspect aspect, TransitionDataItem transitionDataItem,
      AnalyticCategories analyticCategory)
    {
      var actionType = analyticCategory == AnalyticCategories.UpdateAspect
        ? "Update Aspect"
        : "Create Aspect";

      if (!aspect.Valid())
      {
        // SIMS validation messages are joined with ", " into a single error.
        var errors = string.Join(", ", aspect.AspectEntity.validationErrors.Cast<Entities.ValidationError>().Select(e => e.Message));
        var msg = actionType + ": Invalid aspect data: '"
                  + transitionDataItem.AspectName + "' with SIMS errors: " + errors;
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, analyticCategory,
            AnalyticTypes.ValidationError));
        return;
      }

      try
      {
        // A false return and each caught exception add one error, but the catches do not return;
        // the Errors.Any() check below is what keeps a failed save from being reported as
        // successful.
        if (!aspect.Save(aspect.AspectEntity.PerformanceCategorys))
        {
          var msg = actionType + ": Cannot save aspect data: '" + transitionDataItem.AspectName
                    + "'";
          transitionDataItem.SyncResult.Errors
            .Add(new Error(msg, analyticCategory,
              AnalyticTypes.ValidationError));
          return;
        }
      }
      catch (Entities.DatabaseExceptionDuplicateAspectName duplicateAspectNameEx)
      {
        var msg = actionType + ": Invalid aspect data: '" + transitionDataItem.AspectName
                  + "' with exception: '" + duplicateAspectNameEx.Message + "'";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, analyticCategory,
            AnalyticTypes.ValidationError));
      }
      catch (Entities.DatabaseExceptionDuplicateAspectHeading duplicateAspectHeadingEx)
      {
        var msg = actionType + ": Invalid aspect data: '" + transitionDataItem.AspectName
                  + "' with exception: '" + duplicateAspectHeadingEx.Message + "'";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, analyticCategory,
            AnalyticTypes.ValidationError));
      }
      catch (Entities.DatabaseExceptionAspectInactiveInUse aspectInactiveInUseEx)
      {
        var msg = actionType + ": Invalid aspect data: '" + transitionDataItem.AspectName
                  + "' with exception: '" + aspectInactiveInUseEx.Message + "'";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, analyticCategory,
            AnalyticTypes.ValidationError));
      }
      catch (Exception e)
      {
        var msg = actionType + ": Invalid aspect data: '" + transitionDataItem.AspectName
                  + "' with unexpected exception: '" + e.Message + "'";
        transitionDataItem.SyncResult.Errors
          .Add(new Error(msg, analyticCategory,
            AnalyticTypes.ValidationError));
      }

      // This looks at every error on the item, including any that were added before this call, so
      // any earlier error also blocks the success path.
      if (transitionDataItem.SyncResult.Errors.Any())
      {
        return;
      }

      // Store the saved aspect's id on the transition data item
      transitionDataItem.AspectId = ((Entities.ASMAspectSummary)aspect.AspectEntity).ID;

      // Only this path sets IsSuccess, after AspectId has been taken from the saved entity.
      transitionDataItem.SyncResult.Successes.Add(actionType + ": Successfully");
      transitionDataItem.SyncResult.IsSuccess = true;
    }

    /// <summary>
    /// Runs the stored procedure named in the attribute for the given id and builds an ASMAspect
    /// from its result sets. On a missing result, too few tables, or an exception, it adds an error
    /// under UpdateAspect and returns null.
    /// </summary>
    [DatabaseCommandCreator.DatabaseCommand("sims.asm_pix_MaintainAspect_Populate_v7")]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Entities.ASMAspect Populate(Entities.IIDEntity entity, TransitionDataItem transitionDataItem)
    {
      try
      {
        // The command is built from the MaintainAspect type rather than from this method.
        var cmd = createDatabaseCommandFromAttribute(typeof(MaintainAspect));
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandTimeout = 360;

        addCommandParameter(cmd, "@aspect_id", entity.ID);

        var dset = Entities.Cache.CurrentDatabase.RetrieveDataSet(cmd);
        if (dset?.Tables == null)
        {
          transitionDataItem.SyncResult.Errors
            .Add(new Error("Cannot get aspect data from SIMS DB", AnalyticCategories.UpdateAspect,
              AnalyticTypes.ValidationError));
          return null;
        }

        var aspect = new Entities.ASMAspect();
        // At least three tables and one row in the first are required: row 0 of table 0 with its
        // columns, plus tables 1 and 2, are handed to ASMAspect.Populate.
        if (dset.Tables.Count <= 2 || dset.Tables[0].Rows.Count <= 0)
        {
          transitionDataItem.SyncResult.Errors
            .Add(new Error("Unexpected error occurred while fetching aspect data from SIMS DB",
              AnalyticCategories.UpdateAspect, AnalyticTypes.ValidationError));
          return null;
        }

        aspect.Populate(dset.Tables[0].Rows[0], dset.Tables[0].Columns, dset.Tables[1],
          dset.Tables[2]);

        return aspect;
      }
      catch (Exception e)
      {
        transitionDataItem.SyncResult.Errors
          .Add(new Error("Cannot populate Aspect data with exception: " + e.Message,
            AnalyticCategories.UpdateAspect, AnalyticTypes.ValidationError));
        return null;
      }
    }

    /// <summary>
    /// Sends one student's transition values to the result import stored procedure. It returns true
    /// only when the procedure returns at least one table and the transaction is committed; every
    /// other outcome adds an error to the student, or relies on GenerateXml having added one, and
    /// returns false.
    /// </summary>
    [DatabaseCommandCreator.DatabaseCommand("sims.asm_pix_OfficeMLResultImport_Save")]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool SyncTransitionData(Student student)
    {
      var result = false;

      try
      {
        // We'll use today's date
        var today = new Entities.DateAttribute(Entities.InformationDomainEnum.RETRIEVAL_RESPONSE) { Value = DateTime.Now.Date };

        // GenerateXml returns an empty string on every failure after recording its reason, so
        // nothing further is added here.
        var resultsXml = GenerateXml(student);
        if (resultsXml.IsNullOrWhiteSpace())
        {
          return false;
        }

        // The module id comes from the cached module lookup, and the school id and operator id
        // come from the cached school and current user.
        var moduleId = ((Entities.AbstractDataLookup)Entities.PerformanceCache.AMModule).IDAttribute.Value;

        var cmd = this.createDatabaseCommandFromAttribute(typeof(OfficeMLResultImport));
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandTimeout = 360;

        addCommandParameter(cmd, "@ResultsXML", resultsXml);
        addCommandParameter(cmd, "@Operator_id", Entities.Cache.CurrentUser.PersonID);
        addCommandParameter(cmd, "@module_id", moduleId);
        // The entry date is today with the time removed, while each row's rdate in the XML is
        // formatted separately from the current time.
        addCommandParameter(cmd, "@ResultEntryDate", (Entities.AbstractAttribute)today);
        addCommandParameter(cmd, "@school_id", Entities.Cache.CurrentSchool.SchoolId);

        var sdb = Entities.Cache.CurrentDatabase;
        try
        {
          // Commit is called only when a table comes back; otherwise the using block ends without
          // a commit and result stays false.
          using (var dbt = new DatabaseTransaction())
          {
            var dset = sdb.RetrieveDataSet(cmd);

            if (dset.Tables.Count > 0)
            {
              dbt.Commit();
              result = true;
            }
          }
        }
        catch (SqlException sqlEx)
        {
          // The three inner catches split failures by SqlException, the entities'
          // DatabaseException and anything else, each logged as a programming error under
          // StudentAspect.
          var msg = "Unexpected error occurred in SIMS database while saving transition data into SIMS";
          student.SyncResult.Errors
            .Add(new Error(msg, AnalyticCategories.StudentAspect,
              AnalyticTypes.ProgrammingError, sqlEx));

        }
        catch (Entities.DatabaseException dbEx)
        {
          var msg = "Cannot save transition data into SIMS";
          student.SyncResult.Errors
            .Add(new Error(msg, AnalyticCategories.StudentAspect,
              AnalyticTypes.ProgrammingError, dbEx));

        }
        catch (Exception e)
        {
          var msg = "Unexpected error occurred while saving transition data into SIMS";
          student.SyncResult.Errors
            .Add(new Error(msg, AnalyticCategories.StudentAspect,
              AnalyticTypes.ProgrammingError, e));
        }

      }
      catch (Exception e)
      {
        // Catches failures from building the date, the module lookup or the command, before the
        // transaction starts.
        var msg = "Unexpected error occurred while synchronising transition data into SIMS";
        student.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.StudentAspect,
            AnalyticTypes.ProgrammingError, e));
      }

      return result;
    }

    /// <summary>
    /// Builds a &lt;data&gt; element that holds one &lt;row&gt; per transition item, with a
    /// hand-written XML declaration prepended. Any failure adds an error to the student and returns
    /// an empty string.
    /// </summary>
    private string GenerateXml(Student student)
    {
      try
      {
        // Because the declaration is omitted here, it is inserted as text at the end.
        var settings = new XmlWriterSettings
        {
          OmitXmlDeclaration = true,
          ConformanceLevel = ConformanceLevel.Fragment,
          CloseOutput = false,
          Encoding = Encoding.GetEncoding("ISO-8859-1")
        };

        var sw = new StringBuilder();

        // If SIMS student Id exists then use that, otherwise just use SIMS applicant Id
        string simsPersonId;
        // Only a student with neither id is rejected here; the student id takes priority over the
        // application id.
        if (student.SimsStudentId == null && student.SimsApplicationId == null)
        {
          var msg = "Both SIMS student ID and SIMS application ID are blank, please import them first";
          student.SyncResult.Errors
            .Add(new Error(msg, AnalyticCategories.StudentAspect,
              AnalyticTypes.ObjectNotFoundOrDeleted));
          return string.Empty;
        }

        if (student.SimsStudentId != null)
        {
          simsPersonId = student.SimsStudentId.ToString();
        }
        else
        {
          // The application id is looked up in SimsApplications, and the applicant's PersonID is
          // used as the row's sid.
          var app = SimsApplications.FirstOrDefault(a => a.ID == student.SimsApplicationId);
          if (app == null)
          {
            var msg = "Cannot find an existing person " + student.FullName + " in SIMS";
            student.SyncResult.Errors
              .Add(new Error(msg, AnalyticCategories.StudentAspect,
                AnalyticTypes.ObjectNotFoundOrDeleted));
            return string.Empty;
          }

          simsPersonId = ((Entities.PersonSummary)app.Applicant).PersonID.ToString();
        }

        // Each item becomes a row with the fixed values tid "1", rsid "0" and an empty adno. The
        // rdate is month/day/year, so 7 March gives "03/07" followed by the four-digit year.
        var transitionDataList = student.TransitionData
          .Select(t => new
          {
            tid = "1",
            aid = t.AspectId.ToString(),
            rsid = "0",
            rdate = string.Format("{0:MM/dd/yyyy}", DateTime.Now),
            result = t.Value,
            sid = simsPersonId,
            adno = ""
          }).ToList();

        if (transitionDataList.IsEmpty())
        {
          var msg = "There is no transition data of student " + student.FullName;
          student.SyncResult.Errors
            .Add(new Error(msg, AnalyticCategories.StudentAspect,
              AnalyticTypes.ObjectNotFoundOrDeleted));
          return string.Empty;
        }

        // The whole student is rejected only when no row has an aspect id; mixed lists go on, and
        // rows without one are skipped below with a warning.
        if (transitionDataList.All(t => t.aid.IsNullOrWhiteSpace()))
        {
          var msg = "All SIMS Aspect IDs are blank";
          student.SyncResult.Errors
            .Add(new Error(msg, AnalyticCategories.StudentAspect,
              AnalyticTypes.ObjectNotFoundOrDeleted));
          return string.Empty;
        }

        // Every row shares the same sid, so a blank sid either fails every row here or none.
        if (transitionDataList.All(t => t.sid.IsNullOrWhiteSpace()))
        {
          var msg = "All SIMS person IDs are blank";
          student.SyncResult.Errors
            .Add(new Error(msg, AnalyticCategories.StudentAspect,
              AnalyticTypes.ObjectNotFoundOrDeleted));
          return string.Empty;
        }

        using (var writer = XmlWriter.Create(sw, settings))
        {
          writer.WriteStartElement("data");

          // Rows with a blank aspect id or person id are left out of the XML and recorded as
          // warnings, not errors.
          foreach (var data in transitionDataList)
          {
            // Check for existence of SIMS Aspect ID
            if (data.aid.IsNullOrWhiteSpace()
                || data.sid.IsNullOrWhiteSpace())
            {
              var transitionDataItem = student.TransitionData.FirstOrDefault(t => t.AspectId.ToString() == data.aid);
              student.SyncResult.Warnings
                .Add(new SyncMessage("Cannot update transition data: " + transitionDataItem?.Question + " with aspect name: " + transitionDataItem?.AspectName + " because SIMS Aspect ID is blank", AnalyticCategories.StudentAspect,
                  AnalyticTypes.ObjectNotFoundOrDeleted));
              continue;
            }

            // Attributes are written in a fixed order, and the XmlWriter escapes characters in
            // result values.
            writer.WriteStartElement("row");
            writer.WriteAttributeString("tid", data.tid);
            writer.WriteAttributeString("aid", data.aid);
            writer.WriteAttributeString("rsid", data.rsid);
            writer.WriteAttributeString("rdate", data.rdate);
            writer.WriteAttributeString("result", data.result);
            writer.WriteAttributeString("sid", data.sid);
            writer.WriteAttributeString("adno", data.adno);
            writer.WriteEndElement();
          }
          writer.WriteEndElement();
          writer.Flush();
        }
        // The declaration names ISO-8859-1 to match the encoding set in the writer settings.
        sw.Insert(0, "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>");
        return sw.ToString();
      }
      catch (Exception e)
      {
        var msg = "Unexpected error occurred while generating XML";
        student.SyncResult.Errors
          .Add(new Error(msg, AnalyticCategories.StudentAspect,
            AnalyticTypes.ObjectNotFoundOrDeleted, e));
        return string.Empty;
      }
    }
  }
}
