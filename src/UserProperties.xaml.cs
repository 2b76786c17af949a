/*
 * Shows a user's name, comments, last change time, password boxes, groups and permissions. Edits
 * are written straight into the User object, renames go through the database, and group and grant
 * changes go through AuthDBHelpers. Init must run first, since the handlers read User and _db, and
 * the text handlers skip while User is null. Without GetDB the group list stays empty and
 * permissions are read-only; without SetDB the boxes are disabled. Name and password problems go
 * out through OnError and are cleared by ErrorResolved, and a matched password is also handed out
 * through PasswordChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NationalInstruments.Security.Authentication.Client;
using JallaVik.Models;

namespace JallaVik
{
    /// <summary>
    /// The properties panel of a user. Edits change the user in the database at once.
    /// </summary>
    public partial class UserProperties : UserControl, IPropertiesControlBase<User>
    {
        private Models.IAuthDB _db;
        /// <summary>
        /// Kept because ShowPermissions runs again after each group click.
        /// </summary>
        private bool _hasGetDB;
        private bool _hasSetDB;

        public UserProperties()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Carries the new password as typed, not its hash.
        /// </summary>
        public class PasswordChangedEventArgs : EventArgs
        {
            public PasswordChangedEventArgs(string newPassword)
            {
                NewPassword = newPassword;
            }

            public string NewPassword { get; private set; }
        }

        public event OnErrorEventHandler OnError;
        public event ErrorResolvedHandler ErrorResolved;
        public event PrincipalChangedHandler PrincipalChanged;
        public event EventHandler<PasswordChangedEventArgs> PasswordChanged;

        /// <summary>
        /// The user shown.
        /// </summary>
        public User User { get; private set; }

        public void Init(User p, bool hasGetDB, bool hasSetDB, bool isNew, Models.IAuthDB db)
        {
            // Set first, so that the boxes filled below see no edit.
            User = p;
            _db = db;
            _hasGetDB = hasGetDB;
            _hasSetDB = hasSetDB;

            // The group names given to UserInfo: the groups whose user list holds this name, or
            // none without GetDB.
            string[] groups = hasGetDB
                ? db.Groups.Where(g => g.Users.User.Contains(p.Name)).Select(g => g.Name).ToArray()
                : new string[0];
            DataContext = new JallaVikPage.UserInfo(p, isNew, hasGetDB, hasSetDB, groups);

            _NameBox.Text = p.Name;
            _CommentsBox.Text = p.Comments ?? "";
            // LastChanged counts seconds since the Unix epoch and is shown in local time; for
            // example, 3600 is one hour past the epoch, UTC.
            _LastChangedText.Text = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(p.LastChanged).ToLocalTime().ToString();
            // The re-typed box first, so that clearing the other reports no mismatch.
            _RetypePasswordBox.Password = "";
            _PasswordBox.Password = "";

            if (hasGetDB)
            {
                PropertiesPanel.FillCheckBoxes(_GroupsPanel, db.Groups.Select(g => g.Name),
                    name => AuthDBHelpers.LookupItem(name, db.Groups).Users.User.Contains(User.Name), hasSetDB, Group_Click);
            }
            else
            {
                _GroupsPanel.Children.Clear();
            }
            ShowPermissions();

            if (isNew)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    _NameBox.Focus();
                    _NameBox.SelectAll();
                });
            }
        }

        /// <summary>
        /// The user's own grants, each with the groups that it also comes from. Without GetDB the
        /// database holds no lists, so only the user's own permission names are shown.
        /// </summary>
        private void ShowPermissions()
        {
            if (!_hasGetDB)
            {
                // Every box is ticked and disabled, so the null click handler is never reached.
                PropertiesPanel.FillCheckBoxes(_PermissionsPanel, User.Permissions.Permission, name => true, false, null);
                return;
            }
            // The detail beside each permission names the groups that also grant it to this user.
            // Everyone, found by its ID, counts for every user; any other group counts when its
            // user list holds the name.
            PropertiesPanel.FillCheckBoxes(_PermissionsPanel, _db.Permissions.Select(p => p.Name),
                name => User.Permissions.Permission.Contains(name), _hasSetDB, Permission_Click,
                name => Utils.GetCSVStr(_db.Groups
                    .Where(g => (g.ID == Constants.EVERYONE_ID || g.Users.User.Contains(User.Name)) && g.Permissions.Permission.Contains(name))
                    .Select(g => g.Name).ToList()));
        }

        private void Group_Click(string group, bool isMember)
        {
            if (isMember)
            {
                AuthDBHelpers.AddToGroups(User, new[] { group }, _db.Groups);
            }
            else
            {
                AuthDBHelpers.RemoveFromGroups(User, new[] { group }, _db.Groups);
            }
            // Membership changes which groups grant each permission, so the detail text is rebuilt
            // before the change is reported.
            ShowPermissions();
            FirePrincipalChanged();
        }

        private void Permission_Click(string permission, bool granted)
        {
            if (granted)
            {
                AuthDBHelpers.GrantPermissions(User, new[] { permission });
            }
            else
            {
                AuthDBHelpers.DenyPermissions(User, new[] { permission });
            }
            FirePrincipalChanged();
        }

        private void Name_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (User == null || _NameBox.Text == User.Name)
            {
                return;
            }
            // Each keystroke that leaves the text different from the name is tried as a rename;
            // only the three name exceptions become error messages.
            string error = PropertiesPanel.NameError(() => _db.RenameUser(User.Name, _NameBox.Text));
            if (error != null)
            {
                FireOnError(error);
            }
            else
            {
                FireErrorResolved();
                FirePrincipalChanged();
            }
        }

        private void Comments_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (User != null && _CommentsBox.Text != (User.Comments ?? ""))
            {
                User.Comments = _CommentsBox.Text;
                FirePrincipalChanged();
            }
        }

        /// <summary>
        /// Once the re-typed password is entered: when the two match, the user gets the hashes of
        /// the new password; when they differ, the mismatch is reported.
        /// </summary>
        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Nothing happens until the re-typed box holds text, so an empty password is never
            // set. For example, typing "abc" and then "ab" as the re-typed password reports a
            // mismatch, and one more "c" sets the hashes.
            if (User == null || _RetypePasswordBox.Password.Length == 0)
            {
                return;
            }
            string password = _PasswordBox.Password;
            if (password != _RetypePasswordBox.Password)
            {
                FireOnError(StringLibrary.PasswordMismatchStr);
                return;
            }

            // Both hashes are computed from the user's name at this moment; a User3 also gets the
            // digest authentication hash.
            User.PasswordHash = NIAuthenticator.GetPasswordHash(User.Name, password);
            User3 user3 = User as User3;
            if (user3 != null)
            {
                user3.DigestAuthHash = Utils.GetDigestAuthHash(User.Name, password);
            }
            // A match clears the mismatch error reported while the re-typed password was still
            // incomplete.
            FireErrorResolved();
            if (PasswordChanged != null)
            {
                PasswordChanged(this, new PasswordChangedEventArgs(password));
            }
        }

        private void FireOnError(string message)
        {
            if (OnError != null)
            {
                OnError(this, new OnErrorEventArgs(message));
            }
        }

        private void FireErrorResolved()
        {
            if (ErrorResolved != null)
            {
                ErrorResolved(this, EventArgs.Empty);
            }
        }

        private void FirePrincipalChanged()
        {
            if (PrincipalChanged != null)
            {
                PrincipalChanged(this, EventArgs.Empty);
            }
        }
    }
}
