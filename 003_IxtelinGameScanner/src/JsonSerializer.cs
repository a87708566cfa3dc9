/*
 * Implements IJsonSerializer on DataContractJsonSerializer, building a new serializer for
 * typeof(TType) on each call. Each overload without knownTypes forwards to its partner with an
 * empty list. Deserializers catch any exception, log it when a logger was given and return null,
 * so callers test for null rather than catch. The file-writing Serialize logs and rethrows, while
 * the string-returning Serialize logs and returns an empty string.
 */
namespace Ixtelin.GameScanner
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    using log4net;

    public class JsonSerializer : IJsonSerializer
    {
        private readonly ILog logger;

        /// <summary>
        /// Optional; with null, failures are handled the same way but nothing is logged.
        /// </summary>
        public JsonSerializer(ILog logger = null)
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
                // knownTypes lists concrete types the serializer accepts where a member's declared
                // type is a base type or interface.
                var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
                using (var stream = new MemoryStream(data))
                {
                    // The as cast gives null when the read object is not a TType, and a JSON null
                    // also reads as null, so a null result does not by itself mean an exception
                    // occurred.
                    result = serializer.ReadObject(stream) as TType;
                }
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error deserializing data using JSON serializer: {0}\r\nType: {1}", exception.Message, typeof(TType));
                }

                // TType is constrained to class, so this is null.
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
                var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
                // Opened read-only; a missing or locked file throws here and is logged with its
                // path.
                using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    result = serializer.ReadObject(stream) as TType;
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
                var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
                // The string is encoded to UTF-8 bytes for the stream-based reader; a null string
                // throws inside the try and gives null.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
                {
                    result = serializer.ReadObject(stream) as TType;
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
            // Constructed outside the try, so an exception from the constructor reaches the caller
            // without being logged.
            var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
            try
            {
                // FileMode.Create makes a new file or truncates an existing one before writing.
                using (Stream stream = new FileStream(path, FileMode.Create))
                {
                    serializer.WriteObject(stream, data);
                }
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error serializing data using JSON serializer: {0}\r\nType: {1}\r\n{2}", exception.Message, typeof(TType), path);
                }

                // Unlike the deserializers, a write failure reaches the caller after logging.
                throw;
            }
        }

        public string Serialize<TType>(TType data, IEnumerable<Type> knownTypes)
            where TType : class
        {
            var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
            string result;
            try
            {
                using (var stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, data);
                    // Rewinds so ReadToEnd reads what WriteObject just wrote; left at the end, the
                    // reader would return an empty string.
                    stream.Position = 0;
                    using (var streamReader = new StreamReader(stream))
                    {
                        result = streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error serializing data using JSON serializer: {0}\r\nType: {1}\r\n{2}", exception.Message, typeof(TType), exception.StackTrace);
                }

                // Failure gives an empty string instead of an exception.
                result = string.Empty;
            }

            return result;
        }

        public string Serialize<TType>(TType data)
            where TType : class
        {
            return this.Serialize<TType>(data, new List<Type>());
        }
    }
}
