// Replacement for the MC3 connector SDK (not served here): reads each MC3 entity into the type
// its EntityType names.
using System;
using MC3.MCConnector.ApiClient.Model.Common;
using MC3.MCConnector.ApiClient.Model.MEP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MC3.MCConnector.ApiClient.Serialization
{
    public class MC3EntityConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(IMC3Entity);

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var entity = JObject.Load(reader);
            var entityType = (string)entity["EntityType"] ?? (string)entity["entityType"];
            switch (entityType)
            {
                case "mcSpBryContainer": return entity.ToObject<McSpaceBoundaryContainerHeader>();
                case "mcSpace": return entity.ToObject<McSpace>();
                case "mcBuildingStorey": return entity.ToObject<McBuildingStorey>();
                case "mcServiceAhu": return entity.ToObject<McServiceAhu>();
                default: throw new JsonSerializationException("Unknown MC3 entity type: " + entityType);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            => throw new NotSupportedException();
    }
}
