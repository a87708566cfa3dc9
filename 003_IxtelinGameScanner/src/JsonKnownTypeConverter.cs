/*
 * Lets Newtonsoft read JSON into members declared as interfaces or abstract classes by
 * instantiating a concrete type from a supplied list. CanConvert claims a type only when some
 * listed type is assignable to it; ReadJson then creates that instance and fills it from the JSON
 * object.
 */
namespace Ixtelin.GameScanner
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class JsonKnownTypeConverter : JsonConverter
    {
        private readonly IEnumerable<Type> knownTypes;

        public JsonKnownTypeConverter(IEnumerable<Type> knownTypes)
        {
            this.knownTypes = knownTypes;
        }

        public override bool CanConvert(Type objectType)
        {
            // A null list leaves the converter inactive for every type.
            if (this.knownTypes == null)
            {
                return false;
            }

            return (objectType.IsInterface || objectType.IsAbstract) && this.knownTypes.Any(t => objectType.IsAssignableFrom(t));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, global::Newtonsoft.Json.JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);
            object target = this.Create(objectType, jObject);
            // The original reader has already consumed the object, so a new reader over the loaded
            // JObject feeds Populate.
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, global::Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        protected object Create(Type objectType, JObject jObject)
        {
            if (objectType.IsInterface || objectType.IsAbstract)
            {
                // When several listed types implement the same interface, the first in list order
                // is used.
                var instanceType = this.knownTypes.FirstOrDefault(t => objectType.IsAssignableFrom(t));
                if (instanceType != null)
                {
                    return Activator.CreateInstance(instanceType);
                }

                throw new InvalidOperationException("No supported type");
            }

            // A concrete class needs a public parameterless constructor for
            // Activator.CreateInstance.
            if (objectType.IsClass)
            {
                return Activator.CreateInstance(objectType);
            }

            throw new InvalidOperationException("No supported type");
        }
    }
}
