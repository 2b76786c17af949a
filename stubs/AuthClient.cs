// Stand-in for the device's auth client library (NationalInstruments.Security.Authentication.
// Client), which can't be had here: NIAuthenticator, the host's log-in, and NIAuthSvcClient, the
// service calls, both talking to the in-memory device in AuthService.cs. Results come later, on
// another thread, as copies.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace NationalInstruments.Security.Authentication.Client
{
    public class AuthSvcCompletedEventArgs : EventArgs
    {
        public HttpStatusCode Code { get; internal set; }
        public object UserState { get; internal set; }
    }

    public class GetAuthDBCompletedEventArgs : AuthSvcCompletedEventArgs
    {
        public User[] Users { get; internal set; }
        public Group[] Groups { get; internal set; }
        public Permission[] Permissions { get; internal set; }
    }

    public class GetAuthDB2CompletedEventArgs : AuthSvcCompletedEventArgs
    {
        public User3[] Users { get; internal set; }
        public Group3[] Groups { get; internal set; }
        public Permission2[] Permissions { get; internal set; }
    }

    public class GetUserCompletedEventArgs : AuthSvcCompletedEventArgs
    {
        public User User { get; internal set; }
    }

    public class GetUser3CompletedEventArgs : AuthSvcCompletedEventArgs
    {
        public User3 User { get; internal set; }
    }

    public class SetAuthDBCompletedEventArgs : AuthSvcCompletedEventArgs
    {
    }

    public class SetAuthDB2CompletedEventArgs : AuthSvcCompletedEventArgs
    {
    }

    public class SetUserCompletedEventArgs : AuthSvcCompletedEventArgs
    {
    }

    public class SetUser3CompletedEventArgs : AuthSvcCompletedEventArgs
    {
    }

    public class LoginCompletedEventArgs : EventArgs
    {
    }

    public class LogoutCompletedEventArgs : EventArgs
    {
    }

    public class PermissionsChangedEventArgs : EventArgs
    {
        public Permission[] Permissions { get; internal set; }
    }

    public class NIAuthenticator
    {
        private static readonly NIAuthenticator _instance = new NIAuthenticator();

        public static NIAuthenticator Instance
        {
            get { return _instance; }
        }

        public event EventHandler<LoginCompletedEventArgs> LoginCompleted;
        public event EventHandler<LogoutCompletedEventArgs> LogoutCompleted;
        public event EventHandler<PermissionsChangedEventArgs> PermissionsChanged;

        public bool LoggedIn { get; private set; }

        public string Username { get; private set; }

        /// <summary>
        /// The logged-in user's permissions on the device; none when nobody is logged in.
        /// </summary>
        public Permission[] Permissions
        {
            get { return LoggedIn ? AuthService.PermissionsOf(Username) : new Permission[0]; }
        }

        public Uri Host
        {
            get { return new Uri(AuthService.Address); }
        }

        /// <summary>
        /// Salted with the user name, so the same password gives each user another hash.
        /// </summary>
        public static string GetPasswordHash(string user, string password)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes("NIAuth:" + user.ToLowerInvariant())))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }

        /// <summary>
        /// Checked against the device; LoggedIn tells the outcome when LoginCompleted is raised.
        /// </summary>
        public void LoginAsync(string user, string password)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                LoggedIn = AuthService.CheckLogin(user, GetPasswordHash(user, password));
                Username = LoggedIn ? user : null;
                EventHandler<LoginCompletedEventArgs> handler = LoginCompleted;
                if (handler != null)
                {
                    handler(this, new LoginCompletedEventArgs());
                }
            });
        }

        public void LogoutAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                LoggedIn = false;
                Username = null;
                EventHandler<LogoutCompletedEventArgs> handler = LogoutCompleted;
                if (handler != null)
                {
                    handler(this, new LogoutCompletedEventArgs());
                }
            });
        }

        public WebRequest CreateWebRequest(Uri uri)
        {
            return WebRequest.Create(uri);
        }

        internal string PermissionNames()
        {
            return string.Join(",", Permissions.Select(p => p.Name.ToLowerInvariant()).OrderBy(n => n, StringComparer.Ordinal).ToArray());
        }

        internal void OnPermissionsChanged()
        {
            EventHandler<PermissionsChangedEventArgs> handler = PermissionsChanged;
            if (handler != null)
            {
                handler(this, new PermissionsChangedEventArgs { Permissions = Permissions });
            }
        }
    }

    public class NIAuthSvcClient
    {
        private NIAuthenticator _authenticator;

        public NIAuthSvcClient(NIAuthenticator authenticator)
        {
            _authenticator = authenticator;
        }

        public event EventHandler<GetAuthDBCompletedEventArgs> GetAuthDBCompleted;
        public event EventHandler<SetAuthDBCompletedEventArgs> SetAuthDBCompleted;
        public event EventHandler<GetUserCompletedEventArgs> GetUserCompleted;
        public event EventHandler<SetUserCompletedEventArgs> SetUserCompleted;
        public event EventHandler<GetAuthDB2CompletedEventArgs> GetAuthDB2Completed;
        public event EventHandler<SetAuthDB2CompletedEventArgs> SetAuthDB2Completed;
        public event EventHandler<GetUser3CompletedEventArgs> GetUser3Completed;
        public event EventHandler<SetUser3CompletedEventArgs> SetUser3Completed;

        /// <summary>
        /// Runs the call on another thread as whoever is logged in now, then raises the event that
        /// completed reads; a call that changes the logged-in user's permissions raises
        /// PermissionsChanged first.
        /// </summary>
        private void Later<T>(object userState, Func<EventHandler<T>> completed, Func<string, T, HttpStatusCode> call) where T : AuthSvcCompletedEventArgs, new()
        {
            string caller = _authenticator.LoggedIn ? _authenticator.Username : null;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string before = _authenticator.PermissionNames();
                T e = new T();
                e.UserState = userState;
                e.Code = call(caller, e);
                if (_authenticator.PermissionNames() != before)
                {
                    _authenticator.OnPermissionsChanged();
                }
                EventHandler<T> handler = completed();
                if (handler != null)
                {
                    handler(this, e);
                }
            });
        }

        public void GetAuthDBAsync(object userState)
        {
            Later<GetAuthDBCompletedEventArgs>(userState, () => GetAuthDBCompleted, (caller, e) =>
            {
                User[] users;
                Group[] groups;
                Permission[] permissions;
                HttpStatusCode code = AuthService.GetAuthDB(caller, false, out users, out groups, out permissions);
                e.Users = users;
                e.Groups = groups;
                e.Permissions = permissions;
                return code;
            });
        }

        public void GetAuthDB2Async(object userState)
        {
            Later<GetAuthDB2CompletedEventArgs>(userState, () => GetAuthDB2Completed, (caller, e) =>
            {
                User[] users;
                Group[] groups;
                Permission[] permissions;
                HttpStatusCode code = AuthService.GetAuthDB(caller, true, out users, out groups, out permissions);
                if (code == HttpStatusCode.OK)
                {
                    e.Users = users.Cast<User3>().ToArray();
                    e.Groups = groups.Cast<Group3>().ToArray();
                    e.Permissions = permissions.Cast<Permission2>().ToArray();
                }
                return code;
            });
        }

        public void SetAuthDBAsync(UserCollection users, GroupCollection groups, PermissionCollection permissions, object userState)
        {
            User[] u = AuthService.Copies(users.User);
            Group[] g = AuthService.Copies(groups.Group);
            Permission[] p = AuthService.Copies(permissions.Permission);
            Later<SetAuthDBCompletedEventArgs>(userState, () => SetAuthDBCompleted, (caller, e) => AuthService.SetAuthDB(caller, false, u, g, p));
        }

        public void SetAuthDB2Async(UserCollection3 users, GroupCollection3 groups, PermissionCollection2 permissions, object userState)
        {
            User[] u = AuthService.Copies<User>(users.User3);
            Group[] g = AuthService.Copies<Group>(groups.Group3);
            Permission[] p = AuthService.Copies<Permission>(permissions.Permission2);
            Later<SetAuthDB2CompletedEventArgs>(userState, () => SetAuthDB2Completed, (caller, e) => AuthService.SetAuthDB(caller, true, u, g, p));
        }

        public void GetUserAsync(string name, object userState)
        {
            Later<GetUserCompletedEventArgs>(userState, () => GetUserCompleted, (caller, e) =>
            {
                User user;
                HttpStatusCode code = AuthService.GetUser(caller, false, name, out user);
                e.User = user;
                return code;
            });
        }

        public void GetUser3Async(string name, object userState)
        {
            Later<GetUser3CompletedEventArgs>(userState, () => GetUser3Completed, (caller, e) =>
            {
                User user;
                HttpStatusCode code = AuthService.GetUser(caller, true, name, out user);
                e.User = (User3)user;
                return code;
            });
        }

        public void SetUserAsync(User user, object userState)
        {
            User copy = (User)user.Copy();
            Later<SetUserCompletedEventArgs>(userState, () => SetUserCompleted, (caller, e) => AuthService.SetUser(caller, false, copy));
        }

        public void SetUser3Async(User3 user, object userState)
        {
            User copy = (User)user.Copy();
            Later<SetUser3CompletedEventArgs>(userState, () => SetUser3Completed, (caller, e) => AuthService.SetUser(caller, true, copy));
        }
    }
}
