/*
 * Shows one permission's name, its comments when it is a Permission2, and which users and groups
 * hold it, writing each edit straight into those objects. Init must run first: the click handlers
 * read _permission and _db, and the text handlers do nothing while _permission is null. A holder
 * box grants or denies the permission, by its current name, on the clicked user or group. Renames
 * go through the database, with name errors reported by OnError and cleared by ErrorResolved.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NationalInstruments.Security.Authentication.Client;
using JallaVik.Models;

namespace JallaVik
{
    /// <summary>
    /// The properties panel of a permission: its name, its comments (12.0), and the users and
    /// groups that hold it.
    /// </summary>
    public partial class PermissionProperties : UserControl, IPropertiesControlBase<Permission>
    {
        private Permission _permission;
        private Models.IAuthDB _db;

        public PermissionProperties()
        {
            InitializeComponent();
        }

        public event OnErrorEventHandler OnError;
        public event ErrorResolvedHandler ErrorResolved;
        public event PrincipalChangedHandler PrincipalChanged;

        public void Init(Permission p, bool hasGetDB, bool hasSetDB, bool isNew, Models.IAuthDB db)
        {
            // Set first, so that the boxes filled below see no edit.
            _permission = p;
            _db = db;
            DataContext = new JallaVikPage.PrincipalInfo(p, isNew, hasGetDB, hasSetDB);

            _NameBox.Text = p.Name;
            Permission2 permission2 = p as Permission2;
            _CommentsPanel.Visibility = permission2 != null ? Visibility.Visible : Visibility.Collapsed;
            // A null comment shows as empty, the same form Comments_TextChanged compares against,
            // so filling the box writes nothing back.
            _CommentsBox.Text = permission2 != null ? permission2.Comments ?? "" : "";

            // A user or group is ticked when its own permission list holds this permission's name.
            PropertiesPanel.FillCheckBoxes(_UsersPanel, db.Users.Select(u => u.Name),
                name => AuthDBHelpers.LookupItem(name, db.Users).Permissions.Permission.Contains(_permission.Name), hasSetDB, User_Click);
            PropertiesPanel.FillCheckBoxes(_GroupsPanel, db.Groups.Select(g => g.Name),
                name => AuthDBHelpers.LookupItem(name, db.Groups).Permissions.Permission.Contains(_permission.Name), hasSetDB, Group_Click);

            if (isNew)
            {
                // Queued rather than run now, so that the focus and selection happen after Init
                // returns and typing replaces the whole name.
                Dispatcher.BeginInvoke(() =>
                {
                    _NameBox.Focus();
                    _NameBox.SelectAll();
                });
            }
        }

        private void User_Click(string user, bool granted)
        {
            User u = AuthDBHelpers.LookupItem(user, _db.Users);
            if (granted)
            {
                AuthDBHelpers.GrantPermissions(u, new[] { _permission.Name });
            }
            else
            {
                AuthDBHelpers.DenyPermissions(u, new[] { _permission.Name });
            }
            FirePrincipalChanged();
        }

        private void Group_Click(string group, bool granted)
        {
            Group g = AuthDBHelpers.LookupItem(group, _db.Groups);
            if (granted)
            {
                AuthDBHelpers.GrantPermissions(g, new[] { _permission.Name });
            }
            else
            {
                AuthDBHelpers.DenyPermissions(g, new[] { _permission.Name });
            }
            FirePrincipalChanged();
        }

        private void Name_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_permission == null || _NameBox.Text == _permission.Name)
            {
                return;
            }
            // Every keystroke that leaves the text different from the name is tried as a rename at
            // once. Only the three name exceptions become messages; any other exception from the
            // rename propagates out of this handler.
            string error = PropertiesPanel.NameError(() => _db.RenamePermission(_permission.Name, _NameBox.Text));
            if (error != null)
            {
                if (OnError != null)
                {
                    OnError(this, new OnErrorEventArgs(error));
                }
            }
            else
            {
                // A rename that succeeds clears an error reported on an earlier keystroke.
                if (ErrorResolved != null)
                {
                    ErrorResolved(this, EventArgs.Empty);
                }
                FirePrincipalChanged();
            }
        }

        private void Comments_TextChanged(object sender, TextChangedEventArgs e)
        {
            Permission2 permission2 = _permission as Permission2;
            // Only a Permission2 holds comments. Comparing first keeps an unchanged text from
            // raising PrincipalChanged.
            if (permission2 != null && _CommentsBox.Text != (permission2.Comments ?? ""))
            {
                permission2.Comments = _CommentsBox.Text;
                FirePrincipalChanged();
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
