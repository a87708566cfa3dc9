namespace Ixtelin.GameScanner
{
    using System.Collections.Generic;

    /// <summary>
    /// Deserialize methods take a class type parameter so that null can stand for failure.
    /// </summary>
    public interface IJsonSerializer
    {
        TType DeserializeBytes<TType>(byte[] data) where TType : class;

        /// <summary>
        /// knownTypes supplies concrete types for members declared as interfaces or base types.
        /// </summary>
        TType DeserializeBytes<TType>(byte[] data, IEnumerable<System.Type> knownTypes) where TType : class;

        TType DeserializePath<TType>(string path) where TType : class;

        TType DeserializePath<TType>(string path, IEnumerable<System.Type> knownTypes) where TType : class;
        
        TType DeserializeString<TType>(string data) where TType : class;

        TType DeserializeString<TType>(string data, IEnumerable<System.Type> knownTypes) where TType : class;

        void Serialize<TType>(TType data, string path) where TType : class;

        void Serialize<TType>(TType data, string path, IEnumerable<System.Type> knownTypes) where TType : class;

        string Serialize<TType>(TType data, IEnumerable<System.Type> knownTypes) where TType : class; 

        string Serialize<TType>(TType data) where TType : class;
    }
}
