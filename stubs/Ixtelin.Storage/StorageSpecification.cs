// Stand-in for the maker's storage library (Ixtelin.Storage): where a stored object lives.
using System;
using System.IO;

namespace Ixtelin.Storage
{
    public class StorageSpecification
    {
        private readonly string company;
        private readonly string product;

        public StorageSpecification()
        {
        }

        /// <summary>The file name and version are the caller's own; the folder is the company's product folder.</summary>
        public StorageSpecification(string company, string product, string fileName, string version)
        {
            this.company = company;
            this.product = product;
        }

        public Storage_UserPreference UserPreference { get; set; }

        public Storage_Project Project { get; set; }

        public string ProjectFolder { get; set; }

        public Storage_LoadPreference LoadPreference { get; set; }

        public Storage_SavePreference SavePreference { get; set; }

        private bool ForAllUsers
        {
            get { return UserPreference != Storage_UserPreference.Per_User; }
        }

        /// <summary>
        /// The application-data folder of all users or of the current user, then the company and
        /// product (or the project), then the project folder.
        /// </summary>
        public string FolderName
        {
            get
            {
                string root = Environment.GetFolderPath(ForAllUsers
                    ? Environment.SpecialFolder.CommonApplicationData
                    : Environment.SpecialFolder.LocalApplicationData);
                string folder = product != null
                    ? Path.Combine(root, company, product, ProjectFolder ?? string.Empty)
                    : Path.Combine(root, "Ixtelin", Project.ToString(), ProjectFolder ?? string.Empty);
                return folder.Replace('\\', Path.DirectorySeparatorChar);
            }
        }
    }
}
