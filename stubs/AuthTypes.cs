// Stand-in for the records of the device's auth client library (NationalInstruments.Security.
// Authentication.Client), which can't be had here: the members that the program calls, as plain data
// that tells its bindings of a rename.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;

namespace NationalInstruments.Security.Authentication.Client
{
    public class Principal : INotifyPropertyChanged
    {
        private string _name;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Tells the bindings of a rename.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                {
                    return;
                }
                _name = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("Name"));
                }
            }
        }

        public ushort ID { get; set; }
        public bool BuiltIn { get; set; }

        /// <summary>
        /// A deep copy, as the service hands out and takes in.
        /// </summary>
        internal virtual Principal Copy()
        {
            Principal copy = (Principal)MemberwiseClone();
            copy.PropertyChanged = null;
            return copy;
        }
    }

    public class User : Principal
    {
        public string Comments { get; set; }
        public string PasswordHash { get; set; }

        /// <summary>
        /// Seconds since 1970 UTC.
        /// </summary>
        public long LastChanged { get; set; }

        public PermissionStringSequence Permissions { get; set; }

        internal override Principal Copy()
        {
            User copy = (User)base.Copy();
            copy.Permissions = PermissionStringSequence.Copy(Permissions);
            return copy;
        }
    }

    public class User3 : User
    {
        public string UnixHomeDir { get; set; }
        public string UnixShell { get; set; }
        public uint UnixUid { get; set; }
        public string DigestAuthHash { get; set; }
    }

    public class Group : Principal
    {
        public UserStringSequence Users { get; set; }
        public PermissionStringSequence Permissions { get; set; }

        internal override Principal Copy()
        {
            Group copy = (Group)base.Copy();
            copy.Users = Users == null ? null : new UserStringSequence { User = new List<string>(Users.User) };
            copy.Permissions = PermissionStringSequence.Copy(Permissions);
            return copy;
        }
    }

    public class Group3 : Group
    {
    }

    public class Permission : Principal
    {
    }

    public class Permission2 : Permission
    {
        public string Comments { get; set; }
    }

    public class PermissionStringSequence
    {
        public PermissionStringSequence()
        {
            Permission = new List<string>();
        }

        public List<string> Permission { get; set; }

        internal static PermissionStringSequence Copy(PermissionStringSequence s)
        {
            return s == null ? null : new PermissionStringSequence { Permission = new List<string>(s.Permission) };
        }
    }

    public class UserStringSequence
    {
        public UserStringSequence()
        {
            User = new List<string>();
        }

        public List<string> User { get; set; }
    }

    public class UserCollection
    {
        public User[] User { get; set; }
    }

    public class GroupCollection
    {
        public Group[] Group { get; set; }
    }

    public class PermissionCollection
    {
        public Permission[] Permission { get; set; }
    }

    public class UserCollection3
    {
        public User3[] User3 { get; set; }
    }

    public class GroupCollection3
    {
        public Group3[] Group3 { get; set; }
    }

    public class PermissionCollection2
    {
        public Permission2[] Permission2 { get; set; }
    }

    public static class DBOpStatusCode
    {
        public const HttpStatusCode SUCCESS = HttpStatusCode.OK;
    }
}
