namespace Ixtelin.GameScanner
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Used to serialize objects into json..
    /// Deserialize methods take a class type parameter so that null can stand for failure.
    /// </summary>
    public interface IJsonSerializer
    {
        /// <summary>
        /// De-Serializes data and creates a familiar object.
        /// </summary>
        /// <typeparam name="TType">Type of the object that will be returned.</typeparam>
        /// <param name="data">The data that we are deserializing.</param>
        /// <returns>The object that was de-serialized.</returns>
        TType DeserializeBytes<TType>(byte[] data) where TType : class;

        /// <summary>
        /// De-Serializes data and creates a familiar object.
        /// knownTypes supplies concrete types for members declared as interfaces or base types.
        /// </summary>
        /// <typeparam name="TType">Type of the object that will be returned.</typeparam>
        /// <param name="data">The data that we are deserializing.</param>
        /// <param name="knownTypes">Types that we, an unknown expected, might appear in the de-serialzed object.</param>
        /// <returns>The object that was de-serialized.</returns>
        TType DeserializeBytes<TType>(byte[] data, IEnumerable<Type> knownTypes) where TType : class;

        /// <summary>
        /// De-Serializes path and creates a familiar object.
        /// </summary>
        /// <typeparam name="TType">Type of the object that will be returned.</typeparam>
        /// <param name="path">The path that we are deserializing.</param>
        /// <returns>The object that was de-serialized.</returns>
        TType DeserializePath<TType>(string path) where TType : class;

        /// <summary>
        /// De-Serializes path and creates a familiar object.
        /// </summary>
        /// <typeparam name="TType">Type of the object that will be returned.</typeparam>
        /// <param name="path">The path that we are deserializing.</param>
        /// <param name="knownTypes">Types that we, an unknown expected, might appear in the de-serialzed object.</param>
        /// <returns>The object that was de-serialized.</returns>
        TType DeserializePath<TType>(string path, IEnumerable<Type> knownTypes) where TType : class;

        /// <summary>
        /// De-Serializes string and creates a familiar object.
        /// </summary>
        /// <typeparam name="TType">Type of the object that will be returned.</typeparam>
        /// <param name="data">The data that we are deserializing.</param>
        /// <returns>The object that was de-serialized.</returns>
        TType DeserializeString<TType>(string data) where TType : class;

        /// <summary>
        /// De-Serializes string and creates a familiar object.
        /// </summary>
        /// <typeparam name="TType">Type of the object that will be returned.</typeparam>
        /// <param name="data">The data that we are deserializing.</param>
        /// <param name="knownTypes">Types that we, an unknown expected, might appear in the de-serialzed object.</param>
        /// <returns>The object that was de-serialized.</returns>
        TType DeserializeString<TType>(string data, IEnumerable<Type> knownTypes) where TType : class;

        /// <summary>
        /// Serializes an object into json and stores it to a path.
        /// </summary>
        /// <typeparam name="TType">The type of the object that we are serializing.</typeparam>
        /// <param name="data">The object we are serializing.</param>
        /// <param name="path">The path to store the serialized data in.</param>
        void Serialize<TType>(TType data, string path) where TType : class;

        /// <summary>
        /// Serializes an object into json and stores it to a path.
        /// </summary>
        /// <typeparam name="TType">The type of the object that we are serializing.</typeparam>
        /// <param name="data">The object we are serializing.</param>
        /// <param name="path">The path to store the serialized data in.</param>
        /// <param name="knownTypes">A list of types that we expect to be contained in the source data.</param>
        void Serialize<TType>(TType data, string path, IEnumerable<Type> knownTypes) where TType : class;

        /// <summary>
        /// Serializes an object into a string of its json form.
        /// </summary>
        /// <typeparam name="TType">The type of the object that we are serializing.</typeparam>
        /// <param name="data">The object we are serializing.</param>
        /// <returns>A string containing the json representation of data.</returns>
        string Serialize<TType>(TType data) where TType : class;

        /// <summary>
        /// Serializes an object into json and stores it to a path.
        /// </summary>
        /// <typeparam name="TType">The type of the object that we are serializing.</typeparam>
        /// <param name="data">The object we are serializing.</param>
        /// <param name="knownTypes">A list of types that we expect to be contained in the source data.</param>
        /// <returns>A string containing the json representation of data.</returns>
        string Serialize<TType>(TType data, IEnumerable<Type> knownTypes) where TType : class;
    }
}
