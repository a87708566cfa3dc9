// Stand-in for the maker's storage library (Ixtelin.Storage): objects saved as DataContract XML in a spec's folder.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Ixtelin.Storage
{
    [DataContract(Namespace = "")]
    public abstract class IxtelinStorable
    {
        public void SaveStorage(StorageSpecification spec, string fileName)
        {
            Directory.CreateDirectory(spec.FolderName);
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t" };
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(spec.FolderName, fileName), settings))
            {
                new DataContractSerializer(GetType()).WriteObject(writer, this);
            }
        }

        /// <summary>Null when the spec's folder holds no such file.</summary>
        public static object LoadObject(Type type, StorageSpecification spec, string fileName)
        {
            string path = Path.Combine(spec.FolderName, fileName);
            if (!File.Exists(path))
            {
                return null;
            }
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
            {
                return new DataContractSerializer(type).ReadObject(reader);
            }
        }
    }
}
