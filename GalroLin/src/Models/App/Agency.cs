/*
 * Plain models for a changed property record and a group of such records. PropertyChange links a
 * SIMS id, name, postcode and status with one Udf from UdfData and one Agency from AgencyData, and
 * PropertyChangeGroup gathers these changes under one status.
 */
using System.Collections.Generic;
using GalroLin.Models.Sims;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class PropertyChange : BaseModel
    {
        public string SimsId { get; set; }

        public string Type { get; set; }

        public string Name { get; set; }

        public string Postcode { get; set; }

        public string Status { get; set; }

        public UdfData.Udf Udf { get; set; }

        public AgencyData.Agency Agency { get; set; }
    }

    public class PropertyChangeGroup : BaseModel
    {
        public string Status { get; set; }

        public List<PropertyChange> PropertyChanges { get; set; }
    }
}
