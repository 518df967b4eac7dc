/*
 * Models a shared folder and a list of them. A Sharing keeps its settings as notifying properties
 * and builds its NativeObject file system lazily. LoadNativeObject picks the file system type from
 * IsSandbox and Path, and Delete loads the object first when it is missing. SharingCollection adds
 * name-based lookup and listing over a plain list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Qualenix.Services;
using static Qualenix.Util;
using LibUtils;
using System.ComponentModel;
using System.IO;

namespace Qualenix.Models
{
    /// <summary>
    /// Each instance gets a fresh Guid, and a new share starts activated, sandboxed and deletable.
    /// </summary>
    public class Sharing : INotifyPropertyChanged
    {

        public Guid ID { get; set; }

        private string _Name;
        private string _Description;
        private bool _IsActivated = true;
        private string _Path;
        private bool _IsSandbox = true;
        private string _DisplayPath;
        private bool _IsCanDelete = true;

        public Sharing()
        {
            ID = Guid.NewGuid();
        }


        public Sharing(string pName, string pDescription, bool pIsCanDelete, bool pIsActivated, object pNativeObject = null) : this()
        {
            this.Name = pName;
            this.Description = pDescription;
            this.IsCanDelete = pIsCanDelete;
  
            this.IsActivated = pIsActivated;
            this.NativeObject = pNativeObject;
        }

        /// <summary>
        /// XmlSerializer skips this property, so after deserialization it stays null until
        /// LoadNativeObject runs.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public object NativeObject { get; set; }

        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public string Description
        {
            get { return _Description; }
            set
            {
                _Description = value;
                NotifyPropertyChanged("Description");
            }
        }

        /// <summary>
        /// IsActivated and IsDeactivated share one field, so each setter notifies both names to
        /// keep bindings on the inverse in step. IsCanDelete and IsCantDelete follow the same
        /// pattern.
        /// </summary>
        public bool IsActivated
        {
            get { return _IsActivated; }
            set
            {
                _IsActivated = value;
                NotifyPropertyChanged("IsActivated");
                NotifyPropertyChanged("IsDeactivated");
            }
        }

        public string Path
        {
            get { return _Path; }
            set
            {
                _Path = value;
                NotifyPropertyChanged("Path");
            }
        }


        public string DisplayPath
        {
            get { return _DisplayPath; }
            set
            {
                _DisplayPath = value;
                NotifyPropertyChanged("DisplayPath");
            }
        }

        public bool IsSandbox
        {
            get { return _IsSandbox; }
            set
            {
                _IsSandbox = value;
                NotifyPropertyChanged("IsSandbox");
            }
        }

        public bool IsDeactivated
        {
            get { return !_IsActivated; }
            set
            {
                _IsActivated = !value;
                NotifyPropertyChanged("IsDeactivated");
                NotifyPropertyChanged("IsActivated");
            }
        }

        public bool IsCanDelete
        {
            get { return _IsCanDelete; }
            set
            {
                _IsCanDelete = value;
                NotifyPropertyChanged("IsCanDelete");
                NotifyPropertyChanged("IsCantDelete");
            }
        }

        public bool IsCantDelete
        {
            get { return !_IsCanDelete; }
            set
            {
                _IsCanDelete = !value;
                NotifyPropertyChanged("IsCanDelete");
                NotifyPropertyChanged("IsCantDelete");
            }
        }

        /// <summary>
        /// A sandbox share uses a folder named after Name under the Personal special folder,
        /// created if absent. Otherwise, content: URIs get a StorageAccessFrameworkSystem,
        /// read-only directories a RootFileSystem, and other paths a StorageFileSystem.
        /// </summary>
        public async Task LoadNativeObject()
        {
            if (IsSandbox)
            {
                // With Name "Photos" this yields <Personal>/Photos.
                string sFullPath = string.Format("{0}/{1}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), Name);
                if (!Directory.Exists(sFullPath))
                {
                    Directory.CreateDirectory(sFullPath);
                }

                NativeObject = new Qualenix.FileEntries.StorageFileSystem(sFullPath);
            }
            else
            {
                try
                {
                    if (Path.StartsWith(@"content:"))
                    {
                        NativeObject = new Qualenix.FileEntries.StorageAccessFrameworkSystem(Path);
                    }
                    else
                    {
                        if ((new DirectoryInfo(Path)).Attributes.HasFlag(FileAttributes.ReadOnly))
                        {
                            NativeObject = new Qualenix.FileEntries.RootFileSystem(Path); ;
                        }
                        else
                        {
                            NativeObject = new Qualenix.FileEntries.StorageFileSystem(Path);

                        }
                    }

                }
                catch (Exception)
                {
                    // Any exception, for instance from a null Path, falls back to RootFileSystem
                    // on the same path.
                    NativeObject = new Qualenix.FileEntries.RootFileSystem(Path);
                }
            }
        }

        /// <summary>
        /// Does nothing unless the share is deletable. It loads the native object when needed, then
        /// deletes Path only for sandbox shares whose native object implements IFileSystem, so
        /// non-sandbox shares keep their files.
        /// </summary>
        public async Task Delete()
        {
            if (IsCanDelete)
            {
                if (NativeObject == null)
                {
                    await LoadNativeObject();
                }

                if ((!IsCantDelete) && (IsSandbox) && (NativeObject is IFileSystem))
                {
                    await ((IFileSystem)NativeObject).Delete(Path);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// A list of shares with helpers; Add builds a Sharing with a new ID and no native object.
    /// </summary>
    public class SharingCollection : List<Sharing>
    {
        public void Add(string pName, string pDescription, bool pIsCanDelete, bool pIsActivated)
        {
           base.Add(new Sharing(pName, pDescription, pIsCanDelete, pIsActivated));
        }


        /// <summary>
        /// Matches Name case-insensitively and returns the first matching index, or -1; names
        /// differing only in case are not told apart.
        /// </summary>
        public int IndexOf(string pName)
        {
            for(int i = 0; i < this.Count;i++)
            {
                if (String.Equals(this[i].Name, pName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns the names in list order, nulls included.
        /// </summary>
        public List<string> ListSharings()
        {
            return this.Select(a => a.Name).ToList();
        }
    }
}
