/*
 * Wraps an asynchronous authentication-service client and keeps local, observable copies of its
 * users, groups and permissions for UI binding and editing. RefreshAsync asks the service for the
 * whole database. When the reply succeeds, the completion handler replaces all three collections,
 * sorted by name, and it raises RefreshCompleted whatever the outcome. Edits such as NewUser,
 * RenameUser or RemovePermission change only these local collections until SaveAsync sends them
 * all back in one call. Each client completion is turned into this class's own event, carrying the
 * status code and the caller's token, and single-user reads and writes follow the same
 * request-then-event pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using NationalInstruments.Security.Authentication.Client;

namespace JallaVik.Models
{
    public class AuthDB_11_5 : IAuthDB
    {
        public event RefreshCompletedHandler RefreshCompleted;
        public event SaveCompletedEventHandler SaveCompleted;
        public event EventHandler<GetUserCompletedEventArgs> GetUserCompleted;
        public event EventHandler<SaveCompletedEventArgs> SetUserCompleted;

        /// <summary>
        /// Handles the reply to GetAuthDBAsync. On any code other than SUCCESS the three
        /// collections keep their previous contents, still null if no refresh has succeeded yet,
        /// but RefreshCompleted is raised in both cases, so listeners must check the code.
        /// </summary>
        private void OnGetAuthDBCompleted(object sender, GetAuthDBCompletedEventArgs e)
        {
            if (e.Code == DBOpStatusCode.SUCCESS)
            {
                // Sorting ignores case under the invariant culture, so "bob", "Alice", "carol"
                // come out as Alice, bob, carol. Each property gets a new collection instance, so
                // a control bound earlier through BindUsersList keeps the old one until it is
                // bound again.
                Users = new ObservableCollection<User>(e.Users.OrderBy(u => u.Name, StringComparer.InvariantCultureIgnoreCase));

                Groups = new ObservableCollection<Group>(e.Groups.OrderBy(g => g.Name, StringComparer.InvariantCultureIgnoreCase));

                Permissions = new ObservableCollection<Permission>(e.Permissions.OrderBy(p => p.Name, StringComparer.InvariantCultureIgnoreCase));
            }

            FireRefreshCompleted(new RefreshCompletedEventArgs(e.Code, e.UserState));
        }

        /// <summary>
        /// Shared with subclasses, which attach further handlers to this same client and call other
        /// service operations on it.
        /// </summary>
        protected NIAuthSvcClient _client;

        public AuthDB_11_5() 
        {
            // The client is created and every completion handler attached before any Async method
            // can run, since replies reach this class only through these handlers.
            _client = new NIAuthSvcClient(NIAuthenticator.Instance);
            _client.GetAuthDBCompleted += new EventHandler<GetAuthDBCompletedEventArgs>(OnGetAuthDBCompleted);
            _client.SetAuthDBCompleted += new EventHandler<SetAuthDBCompletedEventArgs>(OnSetAuthDBCompleted);
            _client.GetUserCompleted += new EventHandler<NationalInstruments.Security.Authentication.Client.GetUserCompletedEventArgs>(OnGetUserCompleted);
            _client.SetUserCompleted += new EventHandler<SetUserCompletedEventArgs>(OnSetUserCompleted);
        }

        private void OnSetAuthDBCompleted(object sender, SetAuthDBCompletedEventArgs e)
        {
            FireSaveCompleted(new SaveCompletedEventArgs(e.Code, e.UserState));
        }

        public virtual User NewUser()
        {
            // Every new user starts in the "everyone" group with no direct permissions. All
            // shorter overloads end in the four-argument virtual overload, so a subclass override
            // of it also changes what these return.
            return NewUser("", "", new[] { "everyone" }, new string[0]);
        }

        public virtual User NewUser(string name, string password)
        {
            return NewUser(name, password, new[] { "everyone" }, new string[0]);
        }

        public virtual User NewUser(string name, string password, string[] groups)
        {
            return NewUser(name, password, groups, new string[0]);
        }

        public virtual User NewUser(string name, string password, string[] groups, string[] permissions)
        {
            // Before the first successful refresh the three collections are null, and they are
            // passed on to the helper as they are.
            return AuthDBHelpers.NewUser<User>(name, password, groups, permissions, Users, Groups, Permissions);
        }

        public virtual Permission NewPermission()
        {
            return NewPermission("");
        }

        public virtual Permission NewPermission(string name)
        {
            return AuthDBHelpers.NewPermission<Permission>(name, Users, Groups, Permissions);
        }

        public virtual void RemoveUser(string name)
        {
            AuthDBHelpers.RemoveUser<User, Group>(name, Users, Groups);
        }

        public virtual void RemovePermission(string name)
        {
            AuthDBHelpers.RemovePermission<User, Group, Permission>(name, Users, Groups, Permissions);
        }

        /// <summary>
        /// Renames one principal in place after checks in a fixed order: empty, not a POSIX-style
        /// name, already taken, then old name not found. Because the taken check comes first,
        /// renaming an item to its own name throws DuplicateNameException, and a missing oldName is
        /// reported as a duplicate when newName already exists. The name changes only after every
        /// check passes.
        /// </summary>
        private void RenameItem<T>(string oldName, string newName, Collection<T> allItems) where T : Principal
        {
            // validate new name
            if (string.IsNullOrEmpty(newName))
            {
                throw new Utils.EmptyNameException();
            }

            if (!Utils.IsPosixName(newName))
            {
                throw new Utils.IllegalNameException();
            }

            int n = AuthDBHelpers.SearchByName(newName, allItems);
            if (n >= 0)
            {
                throw new Utils.DuplicateNameException();
            }

            // change name
            int p = AuthDBHelpers.SearchByName(oldName, allItems);
            if (p < 0)
            {
                throw new InvalidItemNameException();
            }

            T item = allItems[p];
            item.Name = newName;
        }

        /// <summary>
        /// Groups list their members by name, so each group that held oldName gets newName instead.
        /// If RenameItem throws, no group is touched.
        /// </summary>
        public virtual void RenameUser(string oldName, string newName)
        {
            RenameItem(oldName, newName, Users);

            // update group
            foreach (Group g in Groups)
            {
                // A true result from Remove marks the group as a member. The new name is added
                // back through Add, not put back in the old position.
                if (g.Users.User.Remove(oldName))
                {
                    g.Users.User.Add(newName);
                }
            }
        }

        /// <summary>
        /// Both groups and users refer to permissions by name, so both lists are rewritten the same
        /// way after the permission itself is renamed.
        /// </summary>
        public virtual void RenamePermission(string oldName, string newName)
        {
            RenameItem(oldName, newName, Permissions);

            // update group
            foreach (Group g in Groups)
            {
                if (g.Permissions.Permission.Remove(oldName))
                {
                    g.Permissions.Permission.Add(newName);
                }
            }

            // update user
            foreach (User u in Users)
            {
                if (u.Permissions.Permission.Remove(oldName))
                {
                    u.Permissions.Permission.Add(newName);
                }
            }
        }

        /// <summary>
        /// The Fire methods raise the public events and do nothing when no handler is attached.
        /// They are public, so subclasses and other code can raise them too.
        /// </summary>
        public void FireRefreshCompleted(RefreshCompletedEventArgs args)
        {
            if (RefreshCompleted != null)
            {
                RefreshCompleted(this, args);
            }
        }

        public void FireSaveCompleted(SaveCompletedEventArgs args)
        {
            if (SaveCompleted != null)
            {
                SaveCompleted(this, args);
            }
        }

        public void FireGetUserCompleted(GetUserCompletedEventArgs args)
        {
            if (GetUserCompleted != null)
            {
                GetUserCompleted(this, args);
            }
        }

        public void FireSetUserCompleted(SaveCompletedEventArgs args)
        {
            if (SetUserCompleted != null)
            {
                SetUserCompleted(this, args);
            }
        }

        /// <summary>
        /// SetUser replies are reported through SaveCompletedEventArgs, the same shape as a full
        /// save, with only the status code and token.
        /// </summary>
        private void OnSetUserCompleted(object sender, SetUserCompletedEventArgs e)
        {
            FireSetUserCompleted(new SaveCompletedEventArgs(e.Code, e.UserState));
        }

        private void OnGetUserCompleted(object sender, NationalInstruments.Security.Authentication.Client.GetUserCompletedEventArgs e)
        {
            FireGetUserCompleted(new GetUserCompletedEventArgs(e.User, e.Code, e.UserState));
        }

        #region IAuthDB Members

        /// <summary>
        /// The setters are protected, so only the refresh handlers here or in a subclass replace
        /// these collections.
        /// </summary>
        public ObservableCollection<User> Users { get; protected set; }

        public ObservableCollection<Group> Groups { get; protected set; }

        public ObservableCollection<Permission> Permissions { get; protected set; }

        public void BindUsersList(ItemsControl control)
        {
            control.ItemsSource = Users;
        }

        public void BindGroupsList(ItemsControl control)
        {
            control.ItemsSource = Groups;
        }

        public void BindPermissionsList(ItemsControl control)
        {
            control.ItemsSource = Permissions;
        }

        public virtual void SaveAsync()
        {
            SaveAsync(null);
        }

        /// <summary>
        /// ToArray copies the current contents into new arrays at call time, so later additions or
        /// removals are not part of this save, while the item objects themselves are shared. The
        /// token comes back as UserState in SaveCompleted, so the caller can tell which save
        /// finished.
        /// </summary>
        public virtual void SaveAsync(object token)
        {
            _client.SetAuthDBAsync(
                    new UserCollection() { User = Users.ToArray<User>() },
                    new GroupCollection() { Group = Groups.ToArray<Group>() },
                    new PermissionCollection() { Permission = Permissions.ToArray<Permission>() },
                    token
                );
        }

        public virtual void RefreshAsync()
        {
            RefreshAsync(null);
        }

        /// <summary>
        /// Only starts the request. The collections change later, in the completion handler.
        /// </summary>
        public virtual void RefreshAsync(object token)
        {
            _client.GetAuthDBAsync(token);
        }

        public virtual void GetUserAsync(string name)
        {
            GetUserAsync(name, null);
        }

        public virtual void GetUserAsync(string name, object token)
        {
            _client.GetUserAsync(name, token);
        }

        public virtual void SetUserAsync(User user)
        {
            SetUserAsync(user, null);
        }

        public virtual void SetUserAsync(User user, object token)
        {
            _client.SetUserAsync(user, token);
        }

        /// <summary>
        /// Tells callers which service schema this instance uses. The subclass overrides it.
        /// </summary>
        public virtual AuthDBVersion Version
        {
            get { return AuthDBVersion.Version_11_5; }
        }

        #endregion
    }
}
