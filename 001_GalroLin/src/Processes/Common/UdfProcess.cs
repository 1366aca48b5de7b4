using System.Collections.Generic;
using System.Linq;
using GalroLin.Models.App;
using SIMS.Entities;

namespace GalroLin.Processes.Common
{
    /// <summary>
    /// The SIMS user defined fields, as Admissions+ stores them, and the entity types that mark a
    /// person's contact fields. A sibling of <see cref="LookupProcess"/>.
    /// </summary>
    public class UdfProcess
    {
        /// <summary>
        /// The SIMS UDFs last read; empty until they are read.
        /// </summary>
        public static List<UdfData.Udf> SimsUdfs { get; set; } = new List<UdfData.Udf>();

        /// <summary>
        /// The root entity type of UDFs held on a person.
        /// </summary>
        public static RootEntityType RootPersonType => UDFCache.GetRootEntityTypes().FirstOrDefault(x => x.Description == "Person");

        /// <summary>
        /// The sub entity type of UDFs held on a contact.
        /// </summary>
        public static SubEntityType SubContactType => UDFCache.GetSubEntityTypes().FirstOrDefault(x => x.Description == "Contact");
    }
}
