/*
 * Supports JSON output that can leave out properties based on outside state such as depth. The
 * resolver wraps each property's ShouldSerialize so that a caller-supplied, argument-free
 * predicate must also agree. The writer counts how many objects are open at any moment, which such
 * a predicate can read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Reflection;

namespace GalroLin.Helpers
{
    // This class follows this idea: https://stackoverflow.com/a/36928382
    public class MaxDepthContractResolver : DefaultContractResolver
    {
        private readonly Func<bool> _includeProperty;

        public MaxDepthContractResolver(Func<bool> includeProperty)
        {
            _includeProperty = includeProperty;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            var shouldSerialize = property.ShouldSerialize;
            // The predicate runs each time the property is about to be written, not once when the
            // contract is built, so it sees the state at that moment.
            property.ShouldSerialize = obj => _includeProperty() && (shouldSerialize == null || shouldSerialize(obj));

            return property;
        }
    }

    // This class follows this idea: https://stackoverflow.com/a/13883116
    public class MaxDepthJsonTextWriter : JsonTextWriter
    {
        public int CurrentDepth
        {
            get;
            private set;
        }

        public MaxDepthJsonTextWriter(TextWriter textWriter)
            : base(textWriter)
        {
        }

        public override void WriteStartObject()
        {
            // Only objects change the count; arrays leave it as is. Writing {"a":{"b":1}} raises
            // it to 1, then 2, and brings it back to 0.
            ++CurrentDepth;
            base.WriteStartObject();
        }

        public override void WriteEndObject()
        {
            --CurrentDepth;
            base.WriteEndObject();
        }
    }
}
