/*
 * Checks that Save writes the edited database back to the device so a new connection reads it, on
 * both formats. A user without SetDB gets Forbidden, and nothing is stored.
 */
using System.Net;
using JallaVik.Models;
using NationalInstruments.Security.Authentication.Client;
using Xunit;

namespace JallaVik.Tests
{
    public class SaveTests
    {
        [Theory]
        [InlineData("12.0")]
        [InlineData("11.5")]
        public void SavedEdits_AreThereAfterAFreshConnect(string format)
        {
            IAuthDB db = Device.ConnectAsAdmin(format);
            db.NewUser("lena", "");
            db.NewPermission("Reboot");
            // The rename comes after the user was put into Everyone, so the saved group must hold
            // the new name.
            db.RenameUser("lena", "mona");

            Assert.Equal(HttpStatusCode.OK, Device.Save(db));

            IAuthDB again = Device.Connect(HttpStatusCode.OK).DB;
            Assert.True(AuthDBHelpers.SearchByName("mona", again.Users) >= 0);
            Assert.Contains("mona", Device.Group(again, Constants.EVERYONE_NAME).Users.User);
            Assert.Contains("Reboot", Device.Group(again, Constants.EVERYONE_NAME).Permissions.Permission);
        }

        [Fact]
        public void Save_WithoutSetDB_IsForbidden()
        {
            Device.AddUser(Device.ConnectAsAdmin("12.0"), "nina", "pw", Constants.GETDB_NAME);
            Device.Login("nina", "pw");
            IAuthDB db = Device.Connect(HttpStatusCode.OK).DB;

            db.NewPermission("Reboot");

            Assert.Equal(HttpStatusCode.Forbidden, Device.Save(db));
            // A fresh connect by the same user, who holds GetDB, shows that Reboot never reached
            // the device.
            Assert.Equal(-1, AuthDBHelpers.SearchByName("Reboot", Device.Connect(HttpStatusCode.OK).DB.Permissions));
        }
    }
}
