/*
 * JSON model for a list of UDF definitions under "udfs". Each Udf has an id, a type, a
 * description, flags, bounds, a domain, areas and its own lookup options, all read from PascalCase
 * keys such as "ID" and "IsRTL" rather than snake_case.
 */
using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class UdfData : BaseModel
    {
        [JsonProperty("udfs")]
        public List<Udf> Udfs { get; set; }

        public class Udf : BaseModel
        {
            [JsonProperty("ID")]
            public string Id { get; set; }

            [JsonProperty("Type")]
            public string Type { get; set; }

            [JsonProperty("Description")]
            public string Description { get; set; }

            [JsonProperty("Active")]
            public bool Active { get; set; }

            [JsonProperty("IsRTL")]
            public bool IsRtl { get; set; }

            /// <summary>
            /// The bounds are strings, so nothing here parses them or checks them against Type.
            /// </summary>
            [JsonProperty("MinValue")]
            public string MinValue { get; set; }

            [JsonProperty("MaxValue")]
            public string MaxValue { get; set; }

            /// <summary>
            /// LookupOption here resolves to the nested class below, not to any other type of that
            /// name in the namespace.
            /// </summary>
            [JsonProperty("Lookup")]
            public List<LookupOption> LookupOptions { get; set; }

            [JsonProperty("Domain")]
            public string Domain { get; set; }

            [JsonProperty("Areas")]
            public List<string> Areas { get; set; }

            public class LookupOption
            {
                [JsonProperty("ID")]
                public string Id { get; set; }

                [JsonProperty("Code")]
                public string Code { get; set; }

                [JsonProperty("Description")]
                public string Description { get; set; }

                [JsonProperty("Active")]
                public bool Active { get; set; }
            }
        }
    }
}
