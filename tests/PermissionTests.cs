/*
 * Checks permission edits on a database connected as admin: a new permission's name, ID and
 * grants. Removing or renaming a permission must reach every user and group list that names it.
 * Built-ins and unknown names are refused.
 */
using System.Linq;
using JallaVik.Models;
using NationalInstruments.Security.Authentication.Client;
using Xunit;

namespace JallaVik.Tests
{
    public class PermissionTests
    {
        [Fact]
        public void NewPermission_IsGrantedToAdminAdministratorsAndEveryone()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");

            Permission2 permission = Assert.IsType<Permission2>(db.NewPermission());

            Assert.StartsWith(Constants.NEWPERMISSIONNAME_PREFIX, permission.Name);
            // Reset's built-ins GetDB and SetDB hold IDs 0 and 1, so the first new permission gets
            // 2.
            Assert.Equal(2, permission.ID);
            Assert.Equal("", permission.Comments);
            // The new name goes into admin's own list and into both built-in groups' lists.
            Assert.Contains(permission.Name, AuthDBHelpers.LookupItem(Constants.ADMIN_NAME, db.Users).Permissions.Permission);
            Assert.Contains(permission.Name, Device.Group(db, Constants.ADMINISTRATORS_NAME).Permissions.Permission);
            Assert.Contains(permission.Name, Device.Group(db, Constants.EVERYONE_NAME).Permissions.Permission);
        }

        [Fact]
        public void RemovePermission_TakesItFromUsersAndGroups()
        {
            IAuthDB db = Device.ConnectAsAdmin("11.5");
            db.NewPermission("Reboot");
            db.NewUser("jack", "", new[] { Constants.EVERYONE_NAME }, new[] { "Reboot" });

            // Lowercase reboot still finds Reboot, so removal matches names ignoring case.
            db.RemovePermission("reboot");

            Assert.Equal(-1, AuthDBHelpers.SearchByName("Reboot", db.Permissions));
            Assert.True(db.Users.All(u => !u.Permissions.Permission.Contains("Reboot")));
            Assert.True(db.Groups.All(g => !g.Permissions.Permission.Contains("Reboot")));
        }

        [Fact]
        public void RemovePermission_RefusesBuiltInsAndUnknownNames()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");

            Assert.Throws<OperationNotAllowedException>(() => db.RemovePermission(Constants.GETDB_NAME));
            // Both refusals leave the two built-in permissions in place.
            Assert.Throws<InvalidItemNameException>(() => db.RemovePermission("noright"));
            Assert.Equal(2, db.Permissions.Count);
        }

        [Fact]
        public void RenamePermission_RenamesItInUsersAndGroups()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");
            Permission permission = db.NewPermission("Reboot");

            db.RenamePermission("Reboot", "Restart");

            // The same Permission object is renamed in place, not replaced.
            Assert.Equal("Restart", permission.Name);
            // Admin's own list holds only the new permission, since Reset gives admin none;
            // Administrators keeps GetDB and SetDB ahead of it.
            Assert.Equal(new[] { "Restart" }, AuthDBHelpers.LookupItem(Constants.ADMIN_NAME, db.Users).Permissions.Permission);
            Assert.Equal(new[] { Constants.GETDB_NAME, Constants.SETDB_NAME, "Restart" }, Device.Group(db, Constants.ADMINISTRATORS_NAME).Permissions.Permission);
            // getdb must clash with the built-in GetDB ignoring case.
            Assert.Throws<Utils.DuplicateNameException>(() => db.RenamePermission("Restart", "getdb"));
        }
    }
}
