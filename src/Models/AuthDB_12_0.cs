/*
 * Moves the model onto the newer service operations (GetAuthDB2, SetAuthDB2, GetUser3, SetUser3)
 * by overriding the request methods of AuthDB_11_5 and attaching handlers for their completions to
 * the inherited client. Loaded items are held in the inherited collections, new users get Unix
 * account fields and a digest hash, and new permissions carry comments. Completions are reported
 * through the base class's Fire methods, so listeners receive the same events as with the base
 * class.
 */
using System.Linq;
using System.Collections.ObjectModel;
using NationalInstruments.Security.Authentication.Client;
using System;

namespace JallaVik.Models
{
    public class AuthDB_12_0 : AuthDB_11_5
    {
        #region types and data

        /// <summary>
        /// Offset added to a user's ID to form the Unix UID, so a user with ID 3 gets UID 10003.
        /// </summary>
        private static readonly uint BASE_UNIX_UID = 10000;

        #endregion

        #region implementation

        /// <summary>
        /// Works like the base refresh handler except that each item is cast to the base type
        /// before sorting. A failed reply leaves the collections untouched, and RefreshCompleted
        /// still fires.
        /// </summary>
        private void OnGetAuthDB2Completed(object sender, GetAuthDB2CompletedEventArgs e)
        {
            if (e.Code == DBOpStatusCode.SUCCESS)
            {
                Users = new ObservableCollection<User>(e.Users.Select(u => (User)u)
                                                        .OrderBy(u => u.Name, StringComparer.InvariantCultureIgnoreCase));

                Groups = new ObservableCollection<Group>(e.Groups.Select(g => (Group)g)
                                                            .OrderBy(g => g.Name, StringComparer.InvariantCultureIgnoreCase));

                Permissions = new ObservableCollection<Permission>(e.Permissions.Select(p => (Permission)p)
                                                                    .OrderBy(p => p.Name, StringComparer.InvariantCultureIgnoreCase));
            }

            FireRefreshCompleted(new RefreshCompletedEventArgs(e.Code, e.UserState));
        }

        /// <summary>
        /// The base constructor has already created _client, so these handlers can be attached
        /// here. The base handlers stay attached, but the overridden methods never start the older
        /// operations.
        /// </summary>
        public AuthDB_12_0()
        {
            _client.GetAuthDB2Completed += new EventHandler<GetAuthDB2CompletedEventArgs>(OnGetAuthDB2Completed);
            _client.SetAuthDB2Completed += new EventHandler<SetAuthDB2CompletedEventArgs>(OnSetAuthDB2Completed);
            _client.GetUser3Completed += new EventHandler<GetUser3CompletedEventArgs>(OnGetUser3Completed);
            _client.SetUser3Completed += new EventHandler<SetUser3CompletedEventArgs>(OnSetUser3Completed);
        }

        private void OnSetAuthDB2Completed(object sender, SetAuthDB2CompletedEventArgs e)
        {
            FireSaveCompleted(new SaveCompletedEventArgs(e.Code, e.UserState));
        }

        private void OnSetUser3Completed(object sender, SetUser3CompletedEventArgs e)
        {
            FireSetUserCompleted(new SaveCompletedEventArgs(e.Code, e.UserState));
        }

        private void OnGetUser3Completed(object sender, GetUser3CompletedEventArgs e)
        {
            FireGetUserCompleted(new GetUserCompletedEventArgs(e.User, e.Code, e.UserState));
        }

        /// <summary>
        /// Every base NewUser overload ends here through virtual dispatch, so each user made
        /// through this class is a User3. The name comes from the helper's result, and the digest
        /// hash is computed from the plain password passed in.
        /// </summary>
        public override User NewUser(string name, string password, string[] groups, string[] permissions)
        {
            User3 user = AuthDBHelpers.NewUser<User3>(name, password, groups, permissions, Users, Groups, Permissions);

            // Add Unix account details and digest hash
            user.UnixHomeDir = "/home/" + user.Name;
            user.UnixShell = "/bin/bash";
            user.UnixUid = BASE_UNIX_UID + user.ID;
            user.DigestAuthHash = Utils.GetDigestAuthHash(user.Name, password);

            return user;
        }

        /// <summary>
        /// Routes NewPermission() and NewPermission(name) to the comment-aware version with empty
        /// comments.
        /// </summary>
        public override Permission NewPermission(string name)
        {
            return NewPermission(name, "");
        }

        public Permission NewPermission(string name, string comments)
        {
            return AuthDBHelpers.NewPermission2(name, comments, Users, Groups, Permissions);
        }

        public override void RefreshAsync(object token)
        {
            _client.GetAuthDB2Async(token);
        }

        /// <summary>
        /// Expects every element to be of the newer type, since the as casts yield null entries for
        /// any other item.
        /// </summary>
        public override void SaveAsync(object token)
        {
            _client.SetAuthDB2Async(
                new UserCollection3() { User3 = Users.Select(u => u as User3).ToArray() },
                new GroupCollection3() { Group3 = Groups.Select(g => g as Group3).ToArray() },
                new PermissionCollection2() { Permission2 = Permissions.Select(p => p as Permission2).ToArray() },
                token
                );
        }

        public override void GetUserAsync(string name, object token)
        {
            _client.GetUser3Async(name, token);
        }

        public override void SetUserAsync(User user, object token)
        {
            // The cast throws InvalidCastException if user is not a User3.
            _client.SetUser3Async((User3)user, token);
        }

        public override AuthDBVersion Version
        {
            get { return AuthDBVersion.Version_12_0; }
        }

        #endregion
    }
}
