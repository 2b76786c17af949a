/*
 * Shows a group's members and permissions as two check box lists, and edits the group in the
 * database as boxes are clicked. Init stores the group and the database and fills both lists, so
 * it must run before any click can arrive. Each click goes through AuthDBHelpers and then raises
 * PrincipalChanged. The boxes are enabled only when Init gets hasSetDB.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using NationalInstruments.Security.Authentication.Client;
using JallaVik.Models;

namespace JallaVik
{
    /// <summary>
    /// The properties panel of a group: its members and its permissions. Groups aren't renamed.
    /// </summary>
    public partial class GroupProperties : UserControl, IPropertiesControlBase<Group>
    {
        private Group _group;
        private Models.IAuthDB _db;

        public GroupProperties()
        {
            InitializeComponent();
        }

        // The group panel reports no errors.
#pragma warning disable 67
        public event OnErrorEventHandler OnError;
        public event ErrorResolvedHandler ErrorResolved;
#pragma warning restore 67
        public event PrincipalChangedHandler PrincipalChanged;

        public void Init(Group p, bool hasGetDB, bool hasSetDB, bool isNew, Models.IAuthDB db)
        {
            _group = p;
            _db = db;
            DataContext = new JallaVikPage.PrincipalInfo(p, isNew, hasGetDB, hasSetDB);

            // A user's box is ticked only when that name is in the group's own user list, and a
            // permission's box only when it is in the group's own permission list.
            PropertiesPanel.FillCheckBoxes(_UsersPanel, db.Users.Select(u => u.Name),
                name => p.Users.User.Contains(name), hasSetDB, User_Click);
            PropertiesPanel.FillCheckBoxes(_PermissionsPanel, db.Permissions.Select(perm => perm.Name),
                name => p.Permissions.Permission.Contains(name), hasSetDB, Permission_Click);
        }

        private void User_Click(string user, bool isMember)
        {
            // The click hands over only a name, so the User object is looked up among the
            // database's users. The change is then made through that user, with this group's name
            // as a one-element list.
            User u = AuthDBHelpers.LookupItem(user, _db.Users);
            if (isMember)
            {
                AuthDBHelpers.AddToGroups(u, new[] { _group.Name }, _db.Groups);
            }
            else
            {
                AuthDBHelpers.RemoveFromGroups(u, new[] { _group.Name }, _db.Groups);
            }
            FirePrincipalChanged();
        }

        private void Permission_Click(string permission, bool granted)
        {
            if (granted)
            {
                AuthDBHelpers.GrantPermissions(_group, new[] { permission });
            }
            else
            {
                AuthDBHelpers.DenyPermissions(_group, new[] { permission });
            }
            FirePrincipalChanged();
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
