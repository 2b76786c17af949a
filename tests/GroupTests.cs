/*
 * Checks that the group helpers edit a group's member and permission lists in place, adding a name
 * once and removing it, and that an unknown group name throws.
 */
using JallaVik.Models;
using NationalInstruments.Security.Authentication.Client;
using Xunit;

namespace JallaVik.Tests
{
    public class GroupTests
    {
        [Fact]
        public void Membership_IsAddedOnceAndRemoved()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");
            User user = db.NewUser("kate", "");
            Group administrators = Device.Group(db, Constants.ADMINISTRATORS_NAME);

            // Lowercase administrators still finds the group, and Everyone already lists admin
            // from Reset, so both lists must end as admin then kate.
            AuthDBHelpers.AddToGroups(user, new[] { "administrators", Constants.EVERYONE_NAME }, db.Groups);
            Assert.Equal(new[] { Constants.ADMIN_NAME, "kate" }, administrators.Users.User);
            Assert.Equal(new[] { Constants.ADMIN_NAME, "kate" }, Device.Group(db, Constants.EVERYONE_NAME).Users.User);

            AuthDBHelpers.RemoveFromGroups(user, new[] { Constants.ADMINISTRATORS_NAME }, db.Groups);
            Assert.Equal(new[] { Constants.ADMIN_NAME }, administrators.Users.User);
            Assert.Throws<InvalidItemNameException>(() => AuthDBHelpers.AddToGroups(user, new[] { "nogroup" }, db.Groups));
        }

        [Fact]
        public void GroupPermissions_AreGrantedOnceAndDenied()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");
            Group everyone = Device.Group(db, Constants.EVERYONE_NAME);

            // GetDB named twice must land once in Everyone's list, which Reset leaves empty, and
            // denying it empties the list again.
            AuthDBHelpers.GrantPermissions(everyone, new[] { Constants.GETDB_NAME, Constants.GETDB_NAME });
            Assert.Equal(new[] { Constants.GETDB_NAME }, everyone.Permissions.Permission);

            AuthDBHelpers.DenyPermissions(everyone, new[] { Constants.GETDB_NAME });
            Assert.Empty(everyone.Permissions.Permission);
        }
    }
}
