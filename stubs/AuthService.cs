// Stand-in for the device's auth service, which the client library reaches over the network and
// which can't be had here: an in-memory database of the device's users, groups and permissions in
// the 12.0 or the 11.5 format, with the device's rights checks. NIAuthSvcClient and NIAuthenticator
// (AuthClient.cs) call it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using JallaVik;

namespace NationalInstruments.Security.Authentication.Client
{
    public static class AuthService
    {
        /// <summary>
        /// The device's database format, "12.0" or "11.5"; any other is a device without the auth
        /// service, which answers every call NotFound. Reset starts the device in it.
        /// </summary>
        public static string Format = "12.0";

        /// <summary>
        /// The device's address, NIAuthenticator.Host: this machine.
        /// </summary>
        public static string Address = "http://localhost/";

        private static readonly object _lock = new object();
        private static List<User> _users;
        private static List<Group> _groups;
        private static List<Permission> _permissions;

        static AuthService()
        {
            Reset();
        }

        private static bool IsFormat12
        {
            get { return Format == "12.0"; }
        }

        /// <summary>
        /// Starts the device afresh with its built-ins: the admin user with an empty password, in
        /// Administrators and Everyone, and GetDB and SetDB granted to Administrators.
        /// </summary>
        public static void Reset()
        {
            lock (_lock)
            {
                bool v12 = IsFormat12;
                User admin = (User)BuiltIn(v12 ? new User3() : new User(), Constants.ADMIN_NAME, Constants.ADMIN_ID);
                admin.Comments = "";
                admin.PasswordHash = NIAuthenticator.GetPasswordHash(admin.Name, "");
                admin.Permissions = new PermissionStringSequence();

                Group administrators = (Group)BuiltIn(v12 ? new Group3() : new Group(), Constants.ADMINISTRATORS_NAME, 0);
                Group everyone = (Group)BuiltIn(v12 ? new Group3() : new Group(), Constants.EVERYONE_NAME, Constants.EVERYONE_ID);
                foreach (Group g in new[] { administrators, everyone })
                {
                    g.Users = new UserStringSequence();
                    g.Users.User.Add(admin.Name);
                    g.Permissions = new PermissionStringSequence();
                }
                administrators.Permissions.Permission.AddRange(new[] { Constants.GETDB_NAME, Constants.SETDB_NAME });

                _users = new List<User> { admin };
                _groups = new List<Group> { administrators, everyone };
                _permissions = new List<Permission>
                {
                    (Permission)BuiltIn(v12 ? new Permission2 { Comments = "" } : new Permission(), Constants.GETDB_NAME, 0),
                    (Permission)BuiltIn(v12 ? new Permission2 { Comments = "" } : new Permission(), Constants.SETDB_NAME, 1)
                };
            }
        }

        private static Principal BuiltIn(Principal p, string name, ushort id)
        {
            p.Name = name;
            p.ID = id;
            p.BuiltIn = true;
            return p;
        }

        internal static T[] Copies<T>(IEnumerable<T> items) where T : Principal
        {
            return items.Select(i => (T)i.Copy()).ToArray();
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An 11.5 device doesn't know the newer calls, nor another device any; nobody logged in may
        /// do nothing; a user may always reach their own record (own), anything else needs the
        /// right.
        /// </summary>
        private static HttpStatusCode Check(string caller, bool newerCall, string right, string own)
        {
            if ((newerCall || Format != "11.5") && !IsFormat12)
            {
                return HttpStatusCode.NotFound;
            }
            if (caller == null)
            {
                return HttpStatusCode.Forbidden;
            }
            if (own != null && SameName(own, caller))
            {
                return HttpStatusCode.OK;
            }
            return PermissionsOf(caller).Any(p => SameName(p.Name, right)) ? HttpStatusCode.OK : HttpStatusCode.Forbidden;
        }

        /// <summary>
        /// Users whose PasswordHash differs from the stored one of the same ID (or who are new) get
        /// LastChanged set to now.
        /// </summary>
        private static void StampPasswordChanges(IEnumerable<User> users)
        {
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            foreach (User u in users)
            {
                User stored = _users.FirstOrDefault(s => s.ID == u.ID);
                if (stored == null || stored.PasswordHash != u.PasswordHash)
                {
                    u.LastChanged = now;
                }
            }
        }

        internal static HttpStatusCode GetAuthDB(string caller, bool newerCall, out User[] users, out Group[] groups, out Permission[] permissions)
        {
            users = null;
            groups = null;
            permissions = null;
            lock (_lock)
            {
                HttpStatusCode code = Check(caller, newerCall, Constants.GETDB_NAME, null);
                if (code == HttpStatusCode.OK)
                {
                    users = Copies(_users);
                    groups = Copies(_groups);
                    permissions = Copies(_permissions);
                }
                return code;
            }
        }

        internal static HttpStatusCode SetAuthDB(string caller, bool newerCall, User[] users, Group[] groups, Permission[] permissions)
        {
            lock (_lock)
            {
                HttpStatusCode code = Check(caller, newerCall, Constants.SETDB_NAME, null);
                if (code == HttpStatusCode.OK)
                {
                    StampPasswordChanges(users);
                    _users = users.ToList();
                    _groups = groups.ToList();
                    _permissions = permissions.ToList();
                }
                return code;
            }
        }

        internal static HttpStatusCode GetUser(string caller, bool newerCall, string name, out User user)
        {
            user = null;
            lock (_lock)
            {
                HttpStatusCode code = Check(caller, newerCall, Constants.GETDB_NAME, name);
                if (code == HttpStatusCode.OK)
                {
                    User stored = _users.FirstOrDefault(u => SameName(u.Name, name));
                    if (stored == null)
                    {
                        return HttpStatusCode.NotFound;
                    }
                    user = (User)stored.Copy();
                }
                return code;
            }
        }

        internal static HttpStatusCode SetUser(string caller, bool newerCall, User user)
        {
            lock (_lock)
            {
                HttpStatusCode code = Check(caller, newerCall, Constants.SETDB_NAME, user.Name);
                if (code == HttpStatusCode.OK)
                {
                    int i = _users.FindIndex(u => SameName(u.Name, user.Name));
                    if (i < 0)
                    {
                        return HttpStatusCode.NotFound;
                    }
                    StampPasswordChanges(new[] { user });
                    _users[i] = user;
                }
                return code;
            }
        }

        internal static bool CheckLogin(string name, string passwordHash)
        {
            lock (_lock)
            {
                return _users.Any(u => SameName(u.Name, name) && u.PasswordHash == passwordHash);
            }
        }

        /// <summary>
        /// The user's own permissions, those of each group that lists the user, and Everyone's.
        /// </summary>
        internal static Permission[] PermissionsOf(string name)
        {
            lock (_lock)
            {
                User user = _users.FirstOrDefault(u => SameName(u.Name, name));
                if (user == null)
                {
                    return new Permission[0];
                }
                IEnumerable<string> names = user.Permissions.Permission;
                foreach (Group g in _groups)
                {
                    if (g.ID == Constants.EVERYONE_ID || g.Users.User.Any(n => SameName(n, name)))
                    {
                        names = names.Concat(g.Permissions.Permission);
                    }
                }
                return Copies(_permissions.Where(p => names.Any(n => SameName(n, p.Name))));
            }
        }
    }
}
