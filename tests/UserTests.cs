/*
 * Checks user edits on a database connected as admin: what a new user gets, and how groups follow
 * a removal or rename. It also pins which checks a rename runs and in which order, and that a user
 * without GetDB may still read and change their own record.
 */
using System.Linq;
using System.Net;
using JallaVik.Models;
using NationalInstruments.Security.Authentication.Client;
using Xunit;

namespace JallaVik.Tests
{
    public class UserTests
    {
        [Fact]
        public void NewUser_GetsAFreeNameTheFirstFreeIDEveryoneAndOn12TheUnixFields()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");
            // Taking newuser0 forces the generated name past it, and with admin at ID 0 and this
            // user at 1, the next user gets 2.
            db.NewUser("newuser0", "");

            User3 user = Assert.IsType<User3>(db.NewUser());

            Assert.StartsWith(Constants.NEWUSERNAME_PREFIX, user.Name);
            Assert.Equal(1, db.Users.Count(u => string.Equals(u.Name, user.Name, System.StringComparison.OrdinalIgnoreCase)));
            Assert.Equal(2, user.ID);
            Assert.Contains(user.Name, Device.Group(db, Constants.EVERYONE_NAME).Users.User);
            Assert.Equal("/home/" + user.Name, user.UnixHomeDir);
            // Here ID 2 goes with UID 10002.
            Assert.Equal(10002u, user.UnixUid);
            Assert.Equal(Utils.GetDigestAuthHash(user.Name, ""), user.DigestAuthHash);
        }

        [Fact]
        public void NewUser_WithAPassword_CanLogInOnceSaved()
        {
            IAuthDB db = Device.ConnectAsAdmin("11.5");

            Device.AddUser(db, "carol", "secret");

            // The test passes only if Login does not fail, which needs the added user and its
            // password to have reached the device.
            Device.Login("carol", "secret");
        }

        [Fact]
        public void NewUser_WithAnUnknownGroupOrPermission_LeavesUsersUnchanged()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");

            // An unknown group or an unknown permission throws before anything is added, so admin
            // stays the only user and Everyone gains no x.
            Assert.Throws<InvalidItemNameException>(() => db.NewUser("x", "", new[] { Constants.EVERYONE_NAME, "nogroup" }));
            Assert.Throws<InvalidItemNameException>(() => db.NewUser("x", "", new string[0], new[] { "noright" }));

            Assert.Single(db.Users);
            Assert.DoesNotContain("x", Device.Group(db, Constants.EVERYONE_NAME).Users.User);
        }

        [Fact]
        public void RemoveUser_TakesItOutOfItsGroups()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");
            User user = db.NewUser("dave", "", new[] { Constants.EVERYONE_NAME, Constants.ADMINISTRATORS_NAME });

            // Uppercase DAVE finds dave, and dave must leave both groups.
            db.RemoveUser("DAVE");

            Assert.DoesNotContain(user, db.Users);
            Assert.True(db.Groups.All(g => !g.Users.User.Contains("dave")));
        }

        [Fact]
        public void RemoveUser_RefusesBuiltInsAndUnknownNames()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");

            Assert.Throws<OperationNotAllowedException>(() => db.RemoveUser(Constants.ADMIN_NAME));
            Assert.Throws<InvalidItemNameException>(() => db.RemoveUser("nobody"));
            Assert.Single(db.Users);
        }

        [Fact]
        public void RenameUser_RenamesItInItsGroups()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");
            User user = db.NewUser("erin", "");

            db.RenameUser("erin", "frank");

            Assert.Equal("frank", user.Name);
            Assert.Contains("frank", Device.Group(db, Constants.EVERYONE_NAME).Users.User);
            Assert.DoesNotContain("erin", Device.Group(db, Constants.EVERYONE_NAME).Users.User);
            // frank never joined Administrators, so the rename must not add the name there.
            Assert.DoesNotContain("frank", Device.Group(db, Constants.ADMINISTRATORS_NAME).Users.User);
        }

        [Fact]
        public void Rename_ChecksTheNewNameFirstThenTheOldOne()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");
            db.NewUser("gina", "");

            // Bad or clashing new names throw before the old name is looked up. Renaming nobody to
            // Gina gives DuplicateName because gina exists ignoring case; only a free, valid new
            // name lets the missing old one give InvalidItemName.
            Assert.Throws<Utils.EmptyNameException>(() => db.RenameUser("gina", ""));
            Assert.Throws<Utils.IllegalNameException>(() => db.RenameUser("gina", "1gina"));
            Assert.Throws<Utils.IllegalNameException>(() => db.RenameUser("gina", "gi na"));
            Assert.Throws<Utils.DuplicateNameException>(() => db.RenameUser("gina", "ADMIN"));
            Assert.Throws<Utils.DuplicateNameException>(() => db.RenameUser("nobody", "Gina"));
            Assert.Throws<InvalidItemNameException>(() => db.RenameUser("nobody", "hal"));
            // None of the failed renames changed gina.
            Assert.Equal("gina", db.Users[1].Name);
        }

        [Fact]
        public void OwnAccount_CanBeReadAndSetWithoutGetDB()
        {
            Device.AddUser(Device.ConnectAsAdmin("12.0"), "ivan", "pw");
            Device.Login("ivan", "pw");
            // ivan lacks GetDB, so the connect is Forbidden, yet the service's rights check lets a
            // caller reach the record that bears their own name.
            IAuthDB db = Device.Connect(HttpStatusCode.Forbidden).DB;

            Models.GetUserCompletedEventArgs own = Device.GetUser(db, "ivan");
            Assert.Equal(HttpStatusCode.OK, own.Code);
            own.User.Comments = "mine";
            Assert.Equal(HttpStatusCode.OK, Device.SetUser(db, own.User));

            // IVAN matches ivan ignoring case, both in the own-record check and in the lookup.
            Assert.Equal("mine", Device.GetUser(db, "IVAN").User.Comments);
            // Another user's record still needs GetDB.
            Assert.Equal(HttpStatusCode.Forbidden, Device.GetUser(db, Constants.ADMIN_NAME).Code);
        }
    }
}
