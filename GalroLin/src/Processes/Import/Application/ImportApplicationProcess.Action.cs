/*
 * Imports one application record. When no stored application matches it, the record is mapped and
 * handed to the admission-application process to be created. Otherwise each matching application
 * is refreshed from the record and pushed, and then the student's nationality, medical condition,
 * free school meals, linked agencies and English proficiency are reconciled against the database.
 * Lookups use Pull or queries on AppStatic.LookUpSchoolDBContext, except agencies, which are read
 * from AppStatic.SchoolDBContext; writes go through Push or through Update plus SaveChanges. In
 * each loop pass the application is pushed before the student is read by the application's student
 * Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GalroLin.Models.App;
using Common;
using Common.Converters;
using Common.Extensions;
using Model.BaseModels;
using SIMS.Appliction.Models;
using SIMS.Entities;
using SIMS.Entities.Admissions;
using MedicalCondition = SIMS.Entities.MedicalCondition;

namespace GalroLin.Processes.Import.Application
{
	public partial class ImportApplicationProcess : BaseImportProcess
	{
		/// <summary>
		/// Hides the base Action. It returns the creation process's result when nothing matches,
		/// and otherwise 1. Several First calls below throw when a pulled school, the student, a
		/// re-read medical condition or an English-proficiency option is missing, which aborts the
		/// remaining matches.
		/// </summary>
		public new int Action(ImportProcessResource resource)
		{
			var record = resource.GetRecords<GalroLin.Models.App.Application>().FirstOrDefault();

			if (record == null)
			{
				throw new Exception("No application has been provided in current import resource.");
			}

			// Get the applications based on email, app ref and guidance
			var applications = new Object().Pull(new PullOptions()
			{
				Resource = new ImportApplicationResource()
				{
					PullKey = Config.ImportApplicationKey,
					BaseModels = new List<IBaseModel>()
					{
						new GalroLin.Models.App.Application()
						{
							// The probe carries only identifying fields, including academic year
							// and the student's initials, surname and date of birth, so these
							// decide whether the record updates existing applications or creates a
							// new one.
							Email = record.Email,
							ApplicationId = record.ApplicationId,
							Guidance = record.Guidance,
							AcademicYear = record.AcademicYear,
							Student = new Student()
							{
								Initials = record.Student.Initials,
								Surname = record.Student.Surname,
								DateOfBirth = record.Student.DateOfBirth
							}
						}
					}
				}
			});

			// Zero matches means a new application: the record is mapped into an
			// AdmissionApplicationModel, and the other process's return value is passed straight
			// back, skipping every step below.
			if (applications.Count() == 0)
			{
				// Create Application
				return new AdmissionApplicationProcess().Action(
					new AdmissionApplicationResource
					{
						AdmissionApplication = (AdmissionApplicationModel)Mapper.MapConstructor(typeof(AdmissionApplicationModel), record)
					}
				);
			}

			// This is the same first record as record; it serves as the template whose values are
			// copied onto every match.
			var applicationTemplate = resource.GetRecords<GalroLin.Models.App.Application>().FirstOrDefault();

			foreach (var application in applications)
			{
				// Only these four scalar fields are copied from the template; the match's other
				// scalar fields keep their stored values when it is pushed.
				application.Guidance = applicationTemplate.Guidance;
				application.StudentFutureNote = applicationTemplate.StudentFutureNote;
				application.DestinationYear = applicationTemplate.DestinationYear;
				application.Email = applicationTemplate.Email;

				// A school is given by establishment number in the import but referenced by
				// SchoolId once stored, so only a positive-integer number triggers the lookup;
				// otherwise the stored destination school is left as it is.
				if (applicationTemplate.DestinationSchool?.EstablishmentNumber.IsPositiveInt() ?? false)
				{
					// First throws when no school has this establishment number.
					var destinationSchool = new Object().Pull(new PullOptions()
					{
						Resource = new ImportSchoolResource()
						{
							PullKey = Config.ImportSchoolKey,
							BaseModels = new List<IBaseModel>()
							{
								new School()
								{
									EstablishmentNumber = applicationTemplate.DestinationSchool.EstablishmentNumber
								}
							}
						}
					}).First();

					application.DestinationSchool = new GalroLin.Models.App.School()
					{
						SchoolId = destinationSchool.SchoolId
					};
				}

				// Same lookup and replacement as for the destination school, applied to the
				// sibling school.
				if (applicationTemplate.SiblingSchool?.EstablishmentNumber.IsPositiveInt() ?? false)
				{
					var siblingSchool = new Object().Pull(new PullOptions()
					{
						Resource = new ImportSchoolResource()
						{
							PullKey = Config.ImportSchoolKey,
							BaseModels = new List<IBaseModel>()
							{
								new School()
								{
									EstablishmentNumber = applicationTemplate.SiblingSchool.EstablishmentNumber
								}
							}
						}
					}).First();

					application.SiblingSchool = new GalroLin.Models.App.School()
					{
						SchoolId = siblingSchool.SchoolId
					};
				}

				new Object() { Models = { application }}.Push(new PushOptions()
				{
					Resource = new ProcessResource()
					{
						Process = Config.ImportApplicationCommand
					}
				});

				// First throws if no student has the pushed application's student Guid.
				var student = AppStatic.LookUpSchoolDBContext.Query<Student>().First(e => e.Guid == application.Student.Guid);

				var applicationNationality = AppStatic.LookUpSchoolDBContext.Query<ApplicationNationality>().FirstOrDefault(e => e.Guid == application.Nationality?.Guid);
				// Database defaults to the student nationality, so if not provided it should be at least UK.
				if (applicationTemplate.Nationality == null)
				{
					new Object()
					{
						// NationId 186 is pushed as primary whenever the template has no
						// nationality, even if the stored application already had one.
						Models = { new GalroLin.Models.App.Nationality() { NationId = 186, Primary = true } }
					}.Push(new PushOptions()
					{
						Resource = new ImportApplicationNationalityResource()
						{
							PushKey = Config.ImportApplicationNationalityKey,
							Student = student
						}
					});
				}
				else
				{
					if (applicationNationality == null)
					{
						// Falls back to the template nationality only when the application has
						// none of its own.
						application.Nationality ??= applicationTemplate.Nationality;

						new Object()
						{
							Models = { application.Nationality }
						}.Push(new PushOptions()
						{
							Resource = new ImportApplicationNationalityResource()
							{
								PushKey = Config.ImportApplicationNationalityKey,
								Student = student
							}
						});

						// Re-reads the pushed row so its Primary flag can be set; FirstOrDefault
						// yields null if no row with this Guid was stored.
						applicationNationality = AppStatic.LookUpSchoolDBContext.Query<ApplicationNationality>().FirstOrDefault(e => e.Guid == application.Nationality.Guid);
					}

					// Only if the application nationality is the same as the one in the import resource will it be set to primary.
					applicationNationality.Primary = student.Nationalities.Any(x => x.IssuingNation?.NationDesc.ToLowerTrim() == student.Nationality.ToLowerTrim());
					// Primary depends only on whether a student nationality's issuing-nation
					// description equals student.Nationality after ToLowerTrim, so " Irish" and
					// "irish" match; the application's own nationality is not compared.
					AppStatic.LookUpSchoolDBContext.Update(applicationNationality);
					AppStatic.LookUpSchoolDBContext.SaveChanges();

					// If no student nationality exists with the name, create it.
					if (!student.Nationalities.Any(x => x.IssuingNation?.NationDesc.ToLowerTrim() == student.Nationality.ToLowerTrim()))
					{
						// The nation may be null when no description matches, and the row is
						// written anyway.
						var nation = AppStatic.LookUpSchoolDBContext.Query<Nation>()
							.FirstOrDefault(x => x.Description.ToLowerTrim() == student.Nationality.ToLowerTrim());

						// ValidFrom becomes 1 September of StartDate's year minus 21: a start of
						// 2024-09-01 gives 2002-09-01 after AddYears(-22), then 2003-09-01.
						var validFrom = application.StartDate.AddYears(-22);
						validFrom = new DateTime(validFrom.Year + 1, 9, 1);

						AppStatic.LookUpSchoolDBContext.Update(
							new ApplicationNationality
							{
								Student = student,
								IssuingNation = nation,
								ValidFrom = validFrom
							});

						AppStatic.LookUpSchoolDBContext.SaveChanges();
					}
				}

				// Unlike the nationality branch, this branch tests the application's own
				// MedicalCondition, not the template's.
				var medicalCondition = AppStatic.LookUpSchoolDBContext.Query<ApplicationMedicalCondition>().FirstOrDefault(e => e.Guid == application.MedicalCondition?.Guid);

				// Database defaults to the student medical condition, so if not provided it should be at least Nothing.
				if (application.MedicalCondition == null)
				{
					new Object()
						{
							// ConditionId 4 is pushed as primary whenever the application has no
							// medical condition.
							Models = { new GalroLin.Models.App.MedicalCondition() { ConditionId = 4 } }
						}.Push
						(new PushOptions()
						{
							Resource = new ImportApplicationMedicalConditionResource()
							{
								PushKey = Config.ImportApplicationMedicalConditionKey,
								Student = student,
								IsPrimary = true
							}
						});
				}
				else
				{
					if (medicalCondition == null)
					{
						// The application's notes go onto the student only when its condition is
						// new; the Update uses a Student built from the Id alone.
						AppStatic.LookUpSchoolDBContext.Update(
							new Student(student.Id)
							{
								MedicalNotes = application.MedicalNotes
							});

						new Object()
						{
							Models = { application.MedicalCondition }
						}.Push
						(new PushOptions()
						{
							Resource = new ImportApplicationMedicalConditionResource()
							{
								PushKey = Config.ImportApplicationMedicalConditionKey,
								Student = student,
								IsPrimary = true
							}
						});

						// Unlike the nationality re-read, First throws here if the pushed
						// condition is not found by Guid.
						medicalCondition = AppStatic.LookUpSchoolDBContext.Query<ApplicationMedicalCondition>().First(e => e.Guid == application.MedicalCondition.Guid);
					}

					// Only if the medical condition is the same as the one in the import resource will it be set to primary.
					medicalCondition.Primary = student.MedicalConditions.Any(x => x.Condition?.Description.ToLowerTrim() == medicalCondition.Condition?.Description.ToLowerTrim());
					AppStatic.LookUpSchoolDBContext.Update(medicalCondition);
					AppStatic.LookUpSchoolDBContext.SaveChanges();

					// This block calls no SaveChanges of its own; the notes Update is left for a
					// later SaveChanges on the context.
					if (medicalCondition.Primary)
					{
						AppStatic.LookUpSchoolDBContext.Update(
							new Student(student.Id)
							{
								MedicalNotes = medicalCondition.MedicalNotes
							});
					}

					// If no student medical condition exists with the name, create it.
					if (!student.MedicalConditions.Any(x => x.Condition?.Description.ToLowerTrim() == medicalCondition.Condition?.Description.ToLowerTrim()))
					{
						// The surrounding test negates the expression that just set Primary, so
						// this runs when Primary was set false. The condition type may be null,
						// and the row is still written.
						var medicalConditionType = AppStatic.LookUpSchoolDBContext.Query<SIMS.Entities.MedicalCondition>()
							.FirstOrDefault(x => x.Description.ToLowerTrim() == medicalCondition.Condition.Description.ToLowerTrim());

						// Same 1 September ValidFrom as the nationality row.
						var validFrom = application.StartDate.AddYears(-22);
						validFrom = new DateTime(validFrom.Year + 1, 9, 1);

						AppStatic.LookUpSchoolDBContext.Update(
							new StudentMedicalCondition()
							{
								Student = student,
								Condition = medicalConditionType,
								ValidFrom = validFrom
							});

						AppStatic.LookUpSchoolDBContext.SaveChanges();
					}
				}

				// Template meals whose Guid is already stored are skipped, so repeated imports do
				// not push them again.
				foreach (var freeSchoolMeal in applicationTemplate.FreeSchoolMeals)
				{
					if (AppStatic.LookUpSchoolDBContext.Query<ApplicationFreeSchoolMeal>()
						    .Any(e => e.Guid == freeSchoolMeal.Guid))
					{
						continue;
					}

					new Object()
					{
						Models = { freeSchoolMeal }
					}.Push
					(new PushOptions()
					{
						Resource = new ImportApplicationFreeSchoolMealResource()
						{
							PushKey = Config.ImportApplicationFreeSchoolMealKey,
							Student = student
						}
					});
				}

				// If no student free school meal exists for the time period, create it.
				var fsmValidFrom = application.StartDate.AddYears(-22);
				// The student-level meal window runs from that 1 September date to six months
				// after StartDate: a start of 2024-09-01 gives 2003-09-01 to 2025-03-01.
				fsmValidFrom = new DateTime(fsmValidFrom.Year + 1, 9, 1);
				var validTo = application.StartDate.AddMonths(6);

				// An existing record counts only if it starts on or after fsmValidFrom and ends
				// exactly on validTo; any other end date leads to a new record when student.FSM is
				// set.
				var hasFsm = AppStatic.LookUpSchoolDBContext.Query<StudentFreeSchoolMeal>()
					.Any(x => x.Student == student && x.ValidFrom >= fsmValidFrom && x.ValidTo == validTo);

				if (!hasFsm && student.FSM)
				{
					AppStatic.LookUpSchoolDBContext.Update(new StudentFreeSchoolMeal()
					{
						Student = student,
						ValidFrom = fsmValidFrom,
						ValidTo = validTo
					});

					AppStatic.LookUpSchoolDBContext.SaveChanges();
				}

				// A student with no agencies gets every template agency that is found; otherwise
				// only agencies whose Id is not yet linked are pushed.
				if (!student.LinkedAgencies.Any())
				{
					foreach (var linkedAgency in applicationTemplate.LinkedAgencies)
					{
						// Agencies are matched by exact name; an unknown name only raises an
						// alert.
						var agency = AppStatic.SchoolDBContext.Query<Agency>()
							.FirstOrDefault(e => e.AgencyName == linkedAgency.AgencyName);

						if (agency == null)
						{
							Msg.Alert("No matching agency found: " + linkedAgency.AgencyName);
							continue;
						}

						// IsFinalRecord is set for the entry equal to the template's last entry;
						// if that entry has no matching agency, it is skipped and no push carries
						// the flag.
						new Object()
						{
							Models = { agency }
						}.Push(new PushOptions()
						{
							Resource = new ImportAgencyLinkedStudentResource()
							{
								PushKey = Config.ImportAgencyLinkedStudentKey,
								Student = student,
								IsFinalRecord = linkedAgency.Equals(applicationTemplate.LinkedAgencies.Last())
							}
						});
					}
				}
				else
				{
					foreach (var linkedAgency in applicationTemplate.LinkedAgencies)
					{
						var agency = AppStatic.SchoolDBContext.Query<Agency>()
							.FirstOrDefault(e => e.AgencyName == linkedAgency.AgencyName);

						if (agency == null)
						{
							Msg.Alert("No matching agency found: " + linkedAgency.AgencyName);
							continue;
						}

						// Agencies already linked are skipped, and when that is the last template
						// entry, no push is flagged as final.
						if (!student.LinkedAgencies.Any(x => x.AgencyID == agency.Id))
						{
							new Object()
							{
								Models = { agency }
							}.Push(new PushOptions()
							{
								Resource = new ImportAgencyLinkedStudentResource()
								{
									PushKey = Config.ImportAgencyLinkedStudentKey,
									Student = student,
									IsFinalRecord = linkedAgency.Equals(applicationTemplate.LinkedAgencies.Last())
								}
							});
						}
					}
				}

				// Whether the student already has any proficiency row decides the branch; the
				// LookUp options supply the level, matched by description.
				var proficiencyInEnglish = AppStatic.LookUpSchoolDBContext.Query<StudentProficiencyInEnglish>()
					.FirstOrDefault(e => e.Student.Id == student.Id);

				var proficiencyInEnglishOptions = LookUp.TryGetList<EnglishProficiency>();

				if (proficiencyInEnglish == null)
				{
					// A row is written only when the template has a proficiency; First throws when
					// no option description equals the template level after ToLowerTrim.
					if (applicationTemplate.ProficiencyInEnglish != null)
					{
						Msg.Alert("A proficiency in English entry was not found on the application for the student.");

						var attributeValues = ((EnglishProficiency)proficiencyInEnglishOptions
								.ToList()
								.First(o =>
									o is EnglishProficiency english &&
									english.Description != null &&
									english.Description.ToLowerTrim() ==
									applicationTemplate.ProficiencyInEnglish.Level.ToLowerTrim())!)
							.AttributeValues.Select(x => (AttributeValue)x.CoreAttributeValueFK).ToList();

						var proficiencyInEnglishItem = applicationTemplate.ProficiencyInEnglish;

						// The date falls back to today. All three Tri flags use the same test, so
						// they are all On when any attribute value is a Tri with Filter true, and
						// all Off otherwise.
						AppStatic.LookUpSchoolDBContext.Update(new StudentProficiencyInEnglish()
						{
							Student = student,
							DateOfAssessment = proficiencyInEnglishItem.Date ?? DateTime.Now.Date,
							MajorationOfAssessment = (EnglishProficiency)proficiencyInEnglishOptions
								.ToList()
								.First(o =>
									o is EnglishProficiency english &&
									english.Description != null &&
									english.Description.ToLowerTrim() ==
									proficiencyInEnglishItem.Level.ToLowerTrim())!,
							SchemaAssessment = attributeValues.Any(av =>
								av is Tri state && state.Filter == true) ? Tri.On : Tri.Off,
							LiteracyAssessment = attributeValues.Any(av =>
								av is Tri state && state.Filter == true) ? Tri.On : Tri.Off,
							OrallyAssessment = attributeValues.Any(av =>
								av is Tri state && state.Filter == true) ? Tri.On : Tri.Off
						});

						AppStatic.LookUpSchoolDBContext.SaveChanges();
					}
				}
				else
				{
					// With an existing row and no template proficiency, nothing is written.
					if (applicationTemplate.ProficiencyInEnglish == null)
					{
						Msg.Alert(
							"The application template for the student does not have a proficiency in English set, check that it has\nbeen correctly deserialized. Because the student already has proficiency in English set on the\ndatabase, it will not be added again.");
					}
					else
					{
						var proficiencyInEnglishItem = applicationTemplate.ProficiencyInEnglish;

						// An existing row counts as this assessment only if it has the same option
						// Guid and the same date as the template item.
						var seed = AppStatic.LookUpSchoolDBContext.Query<StudentProficiencyInEnglish>().FirstOrDefault(
							x =>
								x.Student.Id == student.Id &&
								((EnglishProficiency)proficiencyInEnglishOptions.ToList().First(o =>
									o is EnglishProficiency es &&
									es.Description != null &&
									es.Description.ToLowerTrim() ==
									proficiencyInEnglishItem.Level.ToLowerTrim()))!.Guid == x.MajorationOfAssessment.Guid &&
								x.DateOfAssessment == proficiencyInEnglishItem.Date);

						// If not, a further row is added with the same values as in the branch
						// above, and earlier rows stay.
						if (seed == null)
						{
							var proficiencyInEnglishItemAttributeValues = ((EnglishProficiency)proficiencyInEnglishOptions
									.ToList()
									.First(o =>
										o is EnglishProficiency english &&
										english.Description != null &&
										english.Description.ToLowerTrim() ==
										proficiencyInEnglishItem.Level.ToLowerTrim()))
								.AttributeValues.Select(x => (AttributeValue)x.CoreAttributeValueFK).ToList();

							AppStatic.LookUpSchoolDBContext.Update(new StudentProficiencyInEnglish
							{
								Student = student,
								DateOfAssessment = proficiencyInEnglishItem.Date ?? DateTime.Now.Date,
								MajorationOfAssessment = (EnglishProficiency)proficiencyInEnglishOptions
									.ToList()
									.First(o =>
										o is EnglishProficiency english &&
										english.Description != null &&
										english.Description.ToLowerTrim() ==
										proficiencyInEnglishItem.Level.ToLowerTrim())!,
								SchemaAssessment = proficiencyInEnglishItemAttributeValues.Any(av =>
									av is Tri state &&
									state.Filter == true)
									? Tri.On
									: Tri.Off,
								LiteracyAssessment = proficiencyInEnglishItemAttributeValues.Any(av =>
									av is Tri state &&
									state.Filter == true)
									? Tri.On
									: Tri.Off,
								OrallyAssessment = proficiencyInEnglishItemAttributeValues.Any(av =>
									av is Tri state &&
									state.Filter == true)
									? Tri.On
									: Tri.Off
							});

							AppStatic.LookUpSchoolDBContext.SaveChanges();
						}
					}
				}
			}

			// The update path returns 1 however many applications matched.
			return 1;
		}
	}
}
