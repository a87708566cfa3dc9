/*
 * Implements IJsonSerializer with Newtonsoft.Json, keeping the failure behaviour of the
 * DataContract-based JsonSerializer: deserializers log and return null, the file-writing Serialize
 * logs and rethrows, and the string-returning Serialize logs and returns an empty string. Each
 * deserializer builds a new Newtonsoft serializer with a JsonKnownTypeConverter over knownTypes
 * and reads through a stream, a StreamReader and a JsonTextReader. knownTypes has no effect on
 * either Serialize path.
 */
namespace Ixtelin.GameScanner
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    using Newtonsoft.Json;

    using log4net;

    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        private readonly ILog logger;

        /// <summary>
        /// Optional; a null logger turns off logging but not the error handling.
        /// </summary>
        public NewtonsoftJsonSerializer(ILog logger = null)
        {
            this.logger = logger;
        }

        public TType DeserializeBytes<TType>(byte[] data)
            where TType : class
        {
            return this.DeserializeBytes<TType>(data, new List<Type>());
        }

        public TType DeserializeBytes<TType>(byte[] data, IEnumerable<Type> knownTypes)
            where TType : class
        {
            TType result;
            try
            {
                var serializer = new global::Newtonsoft.Json.JsonSerializer();
                // With an empty knownTypes list the converter claims no type; it acts only on
                // interface or abstract targets that a listed type implements, for example a
                // member declared as IFoo read as a listed Foo class.
                serializer.Converters.Add(new JsonKnownTypeConverter(knownTypes));
                using (var stream = new MemoryStream(data))
                {
                    // StreamReader decodes UTF-8 by default and honours a byte order mark if
                    // present.
                    using (TextReader textReader = new StreamReader(stream))
                    {
                        using (JsonReader jsonReader = new JsonTextReader(textReader))
                        {
                            // Malformed JSON or a value that cannot be converted to TType throws
                            // and is caught below, giving null.
                            result = serializer.Deserialize<TType>(jsonReader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error deserializing data using JSON serializer: {0}\r\nType: {1}", exception.Message, typeof(TType));
                }

                result = default(TType);
            }

            return result;
        }

        public TType DeserializePath<TType>(string path)
            where TType : class
        {
            return this.DeserializePath<TType>(path, new List<Type>());
        }

        public TType DeserializePath<TType>(string path, IEnumerable<Type> knownTypes)
            where TType : class
        {
            TType result;
            try
            {
                var serializer = new global::Newtonsoft.Json.JsonSerializer();
                serializer.Converters.Add(new JsonKnownTypeConverter(knownTypes));
                // Read-only open; a missing file is logged with its path and gives null.
                using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    using (TextReader textReader = new StreamReader(stream))
                    {
                        using (JsonReader jsonReader = new JsonTextReader(textReader))
                        {
                            result = serializer.Deserialize<TType>(jsonReader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error deserializing data using JSON serializer: {0}\r\nType: {1}\r\nPath: {2}", exception.Message, typeof(TType), path);
                }

                result = default(TType);
            }

            return result;
        }

        public TType DeserializeString<TType>(string data)
            where TType : class
        {
            return this.DeserializeString<TType>(data, new List<Type>());
        }

        public TType DeserializeString<TType>(string data, IEnumerable<Type> knownTypes)
            where TType : class
        {
            TType result;
            try
            {
                var serializer = new global::Newtonsoft.Json.JsonSerializer();
                serializer.Converters.Add(new JsonKnownTypeConverter(knownTypes));
                // A null string throws in GetBytes inside the try, so it is logged and gives null.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
                {
                    using (TextReader textReader = new StreamReader(stream))
                    {
                        using (JsonReader jsonReader = new JsonTextReader(textReader))
                        {
                            result = serializer.Deserialize<TType>(jsonReader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error deserializing data using JSON serializer: {0}\r\nType: {1}\r\n", exception.Message, typeof(TType));
                }

                result = default(TType);
            }

            return result;
        }

        public void Serialize<TType>(TType data, string path)
            where TType : class
        {
            this.Serialize<TType>(data, path, new List<Type>());
        }

        public void Serialize<TType>(TType data, string path, IEnumerable<Type> knownTypes)
            where TType : class
        {
            // No converter is registered here and knownTypes is unused; the runtime type of each
            // object decides which members are written.
            var serializer = new global::Newtonsoft.Json.JsonSerializer();
            try
            {
                // FileMode.Create creates the file or truncates an existing one.
                using (Stream stream = new FileStream(path, FileMode.Create))
                {
                    using (TextWriter textWriter = new StreamWriter(stream))
                    {
                        // Disposing the writers in reverse order flushes buffered JSON into the
                        // file before the stream closes.
                        using (JsonWriter jsonWriter = new JsonTextWriter(textWriter))
                        {
                            serializer.Serialize(jsonWriter, data);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error serializing data using JSON serializer: {0}\r\nType: {1}\r\n{2}", exception.Message, typeof(TType), path);
                }

                // Rethrown after logging so the caller sees the write failure.
                throw;
            }
        }

        public string Serialize<TType>(TType data, IEnumerable<Type> knownTypes)
            where TType : class
        {
            try
            {
                // Uses the static JsonConvert, which applies JsonConvert.DefaultSettings if they
                // are set; a null data gives the text "null".
                return JsonConvert.SerializeObject(data);
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error serializing data using JSON serializer: {0}\r\nType: {1}\r\n{2}", exception.Message, typeof(TType), exception.StackTrace);
                }

                // An empty string marks failure.
                return string.Empty;
            }
        }

        public string Serialize<TType>(TType data)
            where TType : class
        {
            // Forwards with an empty list, which the called overload does not use.
            return this.Serialize<TType>(data, new List<Type>());
        }
    }
}
