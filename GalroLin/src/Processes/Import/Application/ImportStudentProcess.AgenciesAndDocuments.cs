/*
 * Copies applicant data from the admissions side onto a SIMS student being edited: medical
 * agencies, the single medical practice, the service children education indicator, young carer
 * periods and documents. Each sync method first checks that its field code is in SyncFields and
 * returns quietly when it is not or when the source data is empty. Agencies and documents are
 * matched by a stored SIMS id first, then by name or lookup, and otherwise created. Ids that SIMS
 * assigns are written back through UpdateSimsId so later imports take the id path. Most problems
 * go into Warnings, Errors or Debugs so that one bad item does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using SIMS.Entities.DinnerMoney;
using Common.Extensions;
using static Common.Helpers.SyncFieldsHelpers;
using SIMS.Entities;
using SIMS.Processes;
using AppDocument = GalroLin.Models.App.Document;
using SimsEntityDocument = SIMS.Entities.Document;
using Student = GalroLin.Models.App.Student;
using StudentCache = SIMS.Entities.StudentCache;

namespace GalroLin.Processes.Import.Application
{
	public partial class ImportStudentProcess : BaseImportProcess
	{
		/// <summary>
		/// Runs only when ApplicationParentMedicalAgencies is synced, and handles the list in
		/// student.Agencies; the single AgencyName is handled by SyncMedicalPractice.
		/// </summary>
		private void SyncMedicalAgency(Student student, EditStudentBase studentDetail)
		{
			if (SyncFields.All(x => x.Code != Field.ApplicationParentMedicalAgencies))
			{
				return;
			}

			if (student.Agencies == null || !student.Agencies.Any())
			{
				return;
			}

			//Medical Agency
			if (SyncFields.Any(x => x.Code == Field.ApplicationParentMedicalAgency)
			    && student.AgencyName.IsNotNullOrWhiteSpace())
			{
				student.Agencies = student.Agencies.Where(x =>
					x.Name != null && x.Name.ToLowerTrim() != student.AgencyName.ToLowerTrim()).ToList();
			}

			// Any unexpected exception inside this block abandons the remaining agencies and is
			// logged once as a ProgrammingError.
			try
			{
				// Get Medical Centre Agency Link Type
				var medicalCentreAgencyLinkType = AgencyCache.GetAgencyLinkTypes()
					.Cast<AgencyLinkType>()
					.FirstOrDefault(x => x.Description == "Medical Centre");

				// Only the student ID is set on this summary, and the same instance is passed for
				// every agency linked or created below.
				var studentSummary = new AgentStudentSummary(new PersonSummary { ID = studentDetail.Student.ID });
				// The student's existing medical links are read once before the loop and the same
				// list is passed to each LinkMedicalAgency call.
				var currentMedicalAgencyLinks = studentDetail.Student.MedicalPractises.Value.Cast<AgencyLinkedStudent>()
					.ToList();
				
				// Set only when a new agency is created and saved, so the AgencyProcess upload
				// after the loop runs at most once.
				var isGalroLinAgencyModified = false;
				foreach (var itemAgency in student.Agencies)
				{
					// Only blank or whitespace names reach this warning when the filter above ran,
					// because it has already removed null names.
					if (itemAgency.Name.IsNullOrWhiteSpace())
					{
						Warnings.Add(new SyncMessage(
							$"Student Medical Agency: Agency Name is required for Admissions+ Agency Id '{itemAgency.GalroLinId}'",
							AnalyticCategories.MedicalAgency, AnalyticTypes.ValidationError));
						continue;
					}

					// The trim is written back to the source object, so later name searches and
					// log messages use the trimmed value.
					itemAgency.Name = itemAgency.Name.Trim();
					
					// This stays null unless a positive SIMS id is stored; the id path below is
					// reached only after a successful load here.
					EditAgency editAgency = default;
					if (itemAgency.SimsAgencyId != null && itemAgency.SimsAgencyId > 0)
					{
						editAgency = new EditAgency();
						try
						{
							editAgency.Load(itemAgency.SimsAgencyId.Value, DateTime.Now);
						}
						catch (Exception exception)
						{
							Errors.Add(new Error(
								$"Student Medical Agency: Exception occurs while trying to load Agency Id '{itemAgency.SimsAgencyId.Value}' with name '{itemAgency.Name}' with exception message '{exception.Message}'",
								AnalyticCategories.MedicalAgency, AnalyticTypes.SimsError, exception));
							// A load failure skips only this agency; the loop moves on to the next
							// one.
							continue;
						}

						// An AgencyID of -1 after Load means SIMS has no such agency. Clearing the
						// id sends this item down the name search path below, which may still
						// match an existing agency or create one.
						if (editAgency.Agency.AgencyID == -1)
						{
							Debugs.Add(
								$"Student Medical Agency: Could not load Agency Id '{itemAgency.SimsAgencyId.Value}' with name '{itemAgency.Name}', the agency could not be found or has been deleted in SIMS. System will import as a NEW record!");
							itemAgency.SimsAgencyId = null;
						}
					}

					if (itemAgency.SimsAgencyId != null)
					{
						var simsAgencyId = itemAgency.SimsAgencyId.Value;
                        var editedAgency = LinkMedicalAgency(
							editAgency,
							itemAgency,
							simsAgencyId,
							medicalCentreAgencyLinkType,
							studentSummary,
							currentMedicalAgencyLinks);
						// When LinkMedicalAgency returns null, nothing is saved for this agency.
						if (editedAgency != null)
						{
							Debugs.Add(
								$"Student Medical Agency: System tries to assign existing agency for student by Agency SIMS Id '{simsAgencyId}'");
							SaveAgency(editedAgency);
						}
						// The id path never calls UpdateSimsId because the SIMS id is already
						// stored on the item.
						continue;
					}

					//Get list of existing agencies by name
					var searchAgency = new BrowseAgency();
					// Searches by name only; when several agencies match, the first result is
					// used.
					searchAgency.Browse(itemAgency.Name, string.Empty, string.Empty, null, DateTime.Now, string.Empty);

					if (searchAgency.Agencies.Count > 0)
					{
						var agencyId = searchAgency.Agencies[0].AgencyID;
						editAgency = new EditAgency();
						try
						{
							editAgency.Load(agencyId, DateTime.Now);
						}
						catch (Exception exception)
						{
							Errors.Add(new Error(
								$"Student Medical Agency: Exception occurs while trying to load Agency Id '{agencyId}' with name '{itemAgency.Name}' with exception message '{exception.Message}'",
								AnalyticCategories.MedicalAgency, AnalyticTypes.SimsError, exception));
							continue;
						}

						var editedAgency = LinkMedicalAgency(
							editAgency,
							itemAgency,
							agencyId,
							medicalCentreAgencyLinkType,
							studentSummary,
							currentMedicalAgencyLinks);
						if (editedAgency != null)
						{
							Debugs.Add($"Student Medical Agency: System tries to assign existing agency for student by browser search with name '{itemAgency.Name}'");
							var simsAgencyId = SaveAgency(editedAgency);
							// SaveAgency returns the SIMS id; only a positive value is written
							// back, so a failed save leaves the item to be matched by name again
							// next time.
							if (simsAgencyId > 0)
							{
								UpdateSimsId(itemAgency.GalroLinId, simsAgencyId, UpdateSimsIdType.Agency);
							}
						}
					}
					else
					{
						// No agency has this name, so a new one is built and linked to the
						// student.
						var createdMedicalAgency = CreateMedicalAgency(itemAgency, medicalCentreAgencyLinkType, studentSummary);
						if (createdMedicalAgency != null)
						{
							Debugs.Add($"Student Medical Agency: System tries to create new agency with name '{itemAgency.Name}' and assign that agency to student");
							var simsAgencyId = SaveAgency(createdMedicalAgency);
							if (simsAgencyId > 0)
							{
								UpdateSimsId(itemAgency.GalroLinId, simsAgencyId, UpdateSimsIdType.Agency);
								
								isGalroLinAgencyModified = true;
							}
						}
					}
				}
				
				if (isGalroLinAgencyModified)
				{
					// One upload for all agencies created in this run.
					var agencyProcess = new AgencyProcess();
					agencyProcess.Upload(true);
				}
			}
			catch(Exception ex)
			{
				Errors.Add(new Error($"Student Medical Agency: Exception occurs while trying to import Medical Agency data", AnalyticCategories.MedicalAgency, AnalyticTypes.ProgrammingError, ex));
			}
		}

		/// <summary>
		/// Syncs the single practice named in student.AgencyName. It links an existing agency found
		/// by name, or creates one when none matches.
		/// </summary>
		private void SyncMedicalPractice(Student student, EditStudentBase studentDetail)
		{
			if (SyncFields.All(x => x.Code != Field.ApplicationParentMedicalAgency))
			{
				return;
			}

			if (student.AgencyName.IsNullOrWhiteSpace())
			{
				return;
			}

			try
			{
				var searchedAgencyName = student.AgencyName.Trim();
				var agencyShare = new BrowseAgency();
				
				// Get Medical Centre Agency Link Type
				var medicalCentreAgencyLinkType = AgencyCache.GetAgencyLinkTypes()
					.Cast<AgencyLinkType>()
					.FirstOrDefault(x => x.Description == "Medical Centre");

				var studentSummary = new AgentStudentSummary(new PersonSummary { ID = studentDetail.Student.ID });
				
				// The trimmed name is the only search criterion, and the first match is used.
				agencyShare.Browse(searchedAgencyName, string.Empty, string.Empty, null, DateTime.Now, string.Empty);

                if (agencyShare.Agencies.Count > 0)
				{
					var agencyId = agencyShare.Agencies[0].AgencyID;

					var agencySummary = new AgencySummary { AgencyID = agencyId };

					var editAgency = new EditAgency();
					try
					{
						editAgency.Load(agencyId, DateTime.Now);	
					}
					catch (Exception exception)
					{
						Errors.Add(new Error(
							$"Student Medical Practice: Could not load Agency Id '{agencyId}', the agency could not be found or has been deleted in SIMS",
							AnalyticCategories.MedicalPractice, AnalyticTypes.ObjectNotFoundOrDeleted, exception));
						// A load failure stops the whole practice sync, because there is only one
						// practice to handle.
						return;
					}

					if (editAgency.Agency.AgencyID == -1)
					{
						Warnings.Add(new SyncMessage(
							$"Student Medical Practice: Could not load Agency Id '{agencyId}' with name '{searchedAgencyName}', the agency could not be found or has been deleted in SIMS",
							AnalyticCategories.MedicalPractice, AnalyticTypes.ObjectNotFoundOrDeleted));
						return;
					}

					// The check is case-insensitive and null-safe. An agency with no type or
					// description compares null against "medical" and is skipped with a warning
					// rather than throwing.
					if (editAgency.Agency.AgencyType?.Description?.ToLowerTrim() != "Medical".ToLowerTrim())
					{
						Warnings.Add(new SyncMessage(
							$"Student Medical Practice: The allowed Agency Type is '{"Medical"}' but Agency with name '{searchedAgencyName}' and SIMS ID '{agencyId}' got Agency Type '{editAgency.Agency.AgencyType?.Description}', system will skip syncing agency data",
							AnalyticCategories.MedicalPractice, AnalyticTypes.ValidationError));
						return;
					}

					// The practice is linked only when the student has no link to this agency id
					// yet, so running the import again does not add a duplicate link.
					var currentMedicalAgencyLinks = studentDetail.Student.MedicalPractises.Value.Cast<AgencyLinkedStudent>()
						.ToList();
                    if (!currentMedicalAgencyLinks.Any(x => x.AgencyID == agencyId))
					{
						// The new link uses the agency id for both AgencyLinkID and AgencyID.
						studentDetail.Student.MedicalPractises.Add(new AgencyLinkedStudent
						{
							Status = AgencyStatus.Active,
							StartDate = DateTime.Now,
							AgencyLinkID = agencyId,
							AgencyID = agencyId,
							RelationType = medicalCentreAgencyLinkType,
							SenLink = false,
							StudentSummary = studentSummary,
							AgencySummary = agencySummary,
						});
					}

					// Runs whether the link was just added or already existed.
					UpdateAgency(student, editAgency);
				}
				else
				{
					CreateAgency(student, searchedAgencyName, medicalCentreAgencyLinkType, studentSummary);
				}
			}
			catch (Exception exception)
			{
				Errors.Add(new Error(
					$"Student Medical Practice: Exception occurs while trying to import Medical Practice data",
					AnalyticCategories.MedicalPractice, AnalyticTypes.ProgrammingError, exception));
			}
		}

		/// <summary>
		/// Sets the indicator only when the text matches an active SIMS lookup description,
		/// compared trimmed and case-insensitive; the first match is used.
		/// </summary>
		private void SyncServiceChildrenEducation(Student student, EditStudentBase studentDetail)
		{
			if (SyncFields.All(x => x.Code != Field.ApplicationOtherSvcChildrenEdu))
			{
				return;
			}

			if (student.ServiceChildrenEducation.IsNullOrWhiteSpace())
			{
				return;
			}

			var serviceChildrenEducation = StudentCache.GetServiceChildrenEducationIndicators()
				.Cast<IIDCodeDescriptionEntity>()
				.ToList()
				.FirstOrDefault(x => x.Description.ToLowerTrim() == student.ServiceChildrenEducation.ToLowerTrim());

			if (serviceChildrenEducation == null)
			{
				Warnings.Add(
					new SyncMessage(
						$"Student Service Children Education: '{student.ServiceChildrenEducation}' not found in SIMS. This lookup option might have been in SIMS but is now removed or inactive. Please confirm with your Data Manager before contacting Pelvania.",
						AnalyticCategories.ServiceChildrenEducation, AnalyticTypes.LookupError));
				// An unmatched value leaves the student's existing indicator unchanged.
				return;
			}

			studentDetail.Student.AdditionalInformation.ServiceChildrenEducationIndicatorsAttribute.Value =
				serviceChildrenEducation;
		}

		/// <summary>
		/// Adds young carer periods the student does not already have. A period counts as existing
		/// when both StartDate and EndDate are equal; the comment is not compared.
		/// </summary>
		private void SyncYoungCarer(Student student, EditStudentBase studentDetail)
		{
			if (SyncFields.All(x => x.Code != Field.ApplicationPMYoungCarer))
			{
				return;
			}

			if (student.YoungCarers == null || !student.YoungCarers.Any())
			{
				return;
			}

			// Existing periods are read once before the loop, so only periods already on the
			// student are used for the duplicate check.
			var studentYoungCarers = studentDetail.Student.AdditionalInformation.StudentYoungCarers.Cast<StudentYoungCarer>().ToList();

			// The explicit cast throws if the collection holds any element that is not a
			// SimsYoungCarer.
			foreach (SimsYoungCarer youngCarer in student.YoungCarers)
			{
				var isYoungCarerExists = studentYoungCarers.Any(x => 
				    x.StartDate == youngCarer.StartDate &&
				    x.EndDate == youngCarer.EndDate);

				if (!isYoungCarerExists)
				{
					var newStudentYoungCarer = new StudentYoungCarer(studentDetail.PersonID, InformationDomainEnum.StudentYoungCarer)
					{
						Status = StatusEnum.Active
					};
					newStudentYoungCarer.CommentAttribute.Value = youngCarer.Comment;

					// A null or DateTime.MinValue date is treated as absent and leaves the
					// attribute unset.
					if (youngCarer.StartDate != null && youngCarer.StartDate != DateTime.MinValue)
					{
						newStudentYoungCarer.StartDateAttribute.Value = youngCarer.StartDate.Value;
					}

					if (youngCarer.EndDate != null && youngCarer.EndDate != DateTime.MinValue)
					{
						newStudentYoungCarer.EndDateAttribute.Value = youngCarer.EndDate.Value;
					}

					studentDetail.Student.AdditionalInformation.StudentYoungCarers.Add(newStudentYoungCarer);
				}
			}
		}

		/// <summary>
		/// Gathers documents from up to six sources into one list and syncs each one.
		/// ApplicationDocDocument controls student documents, multiple documents, the reference and
		/// the birth certificate; parent and exam documents have their own codes.
		/// </summary>
		private void SyncDocuments(Student student, EditStudentBase studentDetail)
		{
			var documents = new List<AppDocument>();
			//import student document
			if (SyncFields.Any(x => x.Code == Field.ApplicationDocDocument) && student.Documents.IsNotEmpty())
			{
				documents.AddRange(student.Documents);
			}
			
			//import parent document
			if (SyncFields.Any(x => x.Code == Field.ApplicationParentDocuments) && student.Parents.IsNotEmpty())
			{
				// A parent with a null Documents list contributes nothing instead of throwing.
				documents.AddRange(student.Parents.SelectMany(p => p.Documents ?? new List<AppDocument>()));
			}
			
			//import multiple document

			if (SyncFields.Any(x => x.Code == Field.ApplicationDocDocument)
			    && student.MultipleDocuments.IsNotEmpty())
			{
				documents.AddRange(student.MultipleDocuments);
			}
			
			//import exam document
			if (SyncFields.Any(x => x.Code == Field.ApplicationDocExamDocs) && student.ExamDocuments.IsNotEmpty())
			{
				documents.AddRange(student.ExamDocuments);
			}
			
			//import reference document
			if (SyncFields.Any(x => x.Code == Field.ApplicationDocDocument)
				&& student.ReferenceDocument != null
				&&student.ReferenceDocument.GalroLinId.IsNotNullOrWhiteSpace())
			{
				// The reference and birth certificate documents are included only when they carry
				// a non-blank GalroLinId.
				documents.Add(student.ReferenceDocument);
			}
			
			//import birth certificate document
			if (SyncFields.Any(x => x.Code == Field.ApplicationDocDocument)
				&& student.BirthCertificateDocument != null
				&&student.BirthCertificateDocument.GalroLinId.IsNotNullOrWhiteSpace())
			{
				documents.Add(student.BirthCertificateDocument);
			}

			if(documents.IsEmpty())
			{
				return;
			}

			foreach (var documentItem in documents)
			{
				// The document manager is built and searched again for every document, so each
				// pass reads the student's current document list.
				var manageEntityDocuments = new ManageEntityDocuments(studentDetail.Student);
				manageEntityDocuments.Search();

				var actualDocuments = manageEntityDocuments.Entity.Documents.Cast<SimsEntityDocument>().ToList();

				var logMessage = $"Document: Could not sync document Admissions+ Id '{documentItem.GalroLinId}' and Name '{documentItem.Name}' because";

                #region An existing document has been linked

                SimsEntityDocument presentedDocument;

				// A stored SIMS id that no longer matches any of the student's documents is
				// cleared, so the document is created again.
				if (documentItem.SimsDocumentId != null)
				{
					presentedDocument =
						actualDocuments.FirstOrDefault(d => d.ID == documentItem.SimsDocumentId);

					if (presentedDocument == null)
					{
						Debugs.Add($"{logMessage} could not retrieve detail of document SIMS ID '{documentItem.SimsDocumentId}', document not found or has been deleted in SIMS. System will import as a NEW record!");
						documentItem.SimsDocumentId = null;
					}

				}

				#endregion

				#region Create new document or update the existing document

				if (documentItem.SimsDocumentId == null)
				{
					// Passing null asks UpdateDocumentData for a new document; a null result skips
					// this document without saving.
					presentedDocument = UpdateDocumentData(documentItem, studentDetail.Student, logMessage, null);

					if (presentedDocument == null)
					{
						continue;
					}
					
					// The new document has to be in the entity's collection before SaveDocument is
					// called.
					manageEntityDocuments.Entity.Documents.Add(presentedDocument);

				}
				else
				{
					presentedDocument =
						actualDocuments.FirstOrDefault(d => d.ID == documentItem.SimsDocumentId);
					// The existing document is updated in place; a null result skips the save.
					presentedDocument = UpdateDocumentData(documentItem, studentDetail.Student, logMessage, presentedDocument);
					if (presentedDocument == null)
					{
						continue;
					}
				}

				#endregion

				#region Save document

				var simsDocumentId = SaveDocument(documentItem, presentedDocument, manageEntityDocuments, logMessage);
				if (simsDocumentId > 0)
				{
					// The write-back uses the document's own UpdateSimsIdType, because the list
					// mixes student, parent and exam documents.
					UpdateSimsId(documentItem.GalroLinId, simsDocumentId, documentItem.UpdateSimsIdType);
				}

				#endregion
			}
		}
	}
}
