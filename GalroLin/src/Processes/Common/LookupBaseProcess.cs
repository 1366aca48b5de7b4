using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GalroLin.Models.App;
using SIMS.Entities;
using SIMS.Entities.Admissions;

namespace GalroLin.Processes.Common
{
    /// <summary>
    /// Collects the SIMS lookups that are compared with the service's properties, and writes the
    /// rows of the lookup CSV. An option's value is the lookup's description, as the service
    /// shows it.
    /// </summary>
    public abstract class LookupBaseProcess
    {
        /// <summary>
        /// The lookups read from SIMS, shared by every instance, so the latest read is the one
        /// compared.
        /// </summary>
        protected static List<LookupProperty> LookupProperties { get; set; } = new List<LookupProperty>();

        /// <summary>
        /// The CSV rows converted so far, by property; a property added without a list takes
        /// its options from them.
        /// </summary>
        private readonly Dictionary<string, List<LookupOption>> _convertedOptions = new Dictionary<string, List<LookupOption>>();

        /// <summary>
        /// Adds a property whose options are the rows already converted for it, or, for the
        /// yes/no properties whose rows are written by hand, Yes and No.
        /// </summary>
        protected void AddPropertyLookup(string property)
        {
            var options = _convertedOptions.TryGetValue(property, out var converted)
                ? converted
                : new List<LookupOption> { new LookupOption { Value = "Yes", Active = true }, new LookupOption { Value = "No", Active = true } };

            LookupProperties.Add(new LookupProperty { Name = property, Options = options });
        }

        /// <summary>
        /// Adds a property with one option for each SIMS lookup in the list. Admission and intake
        /// groups are known by their name, groups are active when their Active is "A", and
        /// entries without an active flag are active.
        /// </summary>
        protected void AddPropertyLookup(string property, IEnumerable lookups)
        {
            var options = lookups.Cast<object>()
                .Select(lookup => lookup switch
                {
                    AdmissionGroup admissionGroup => new LookupOption { Value = admissionGroup.Name, Active = admissionGroup.ActiveAttribute.Value },
                    IntakeGroup intakeGroup => new LookupOption { Value = intakeGroup.Name, Active = intakeGroup.ActiveAttribute.Value },
                    AbstractGroup group => new LookupOption { Value = group.Description, Active = group.Active == "A" },
                    IIDCodeDescriptionInactiveEntity entity => new LookupOption { Value = entity.Description, Active = entity.Active },
                    IIDCodeDescriptionEntity entity => new LookupOption { Value = entity.Description, Active = true },
                    _ => new LookupOption { Value = lookup.ToString(), Active = true }
                })
                .ToList();

            LookupProperties.Add(new LookupProperty { Name = property, Options = options });
        }

        /// <summary>
        /// One CSV row: User Description, MIS Description, MIS Code, Property, Active, Reference.
        /// The description fills both description columns and the code is also the reference.
        /// </summary>
        protected string ConvertCsvString(string description, string code, string property, bool active)
        {
            if (!_convertedOptions.TryGetValue(property, out var options))
            {
                _convertedOptions[property] = options = new List<LookupOption>();
            }

            options.Add(new LookupOption { Value = description, Active = active });

            return string.Join(",", new[] { description, description, code, property, active.ToString(), code }.Select(EscapeCsvField));
        }

        /// <summary>
        /// A field with a comma, quote or line break is quoted, with its quotes doubled.
        /// </summary>
        private static string EscapeCsvField(string field)
        {
            if (field == null || field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return field;
            }

            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
