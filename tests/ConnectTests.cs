/*
 * Checks how connecting picks the database format from the in-memory AuthService's answers. A 12.0
 * device gives the 12.0 records and an 11.5 device the 11.5 ones. After a device without the
 * service fails, Init can connect again once the device answers. A user without GetDB gets
 * Forbidden but still learns the format.
 */
using System.Linq;
using System.Net;
using JallaVik.Models;
using NationalInstruments.Security.Authentication.Client;
using Xunit;

namespace JallaVik.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void A12Device_GivesThe12Format()
        {
            IAuthDB db = Device.ConnectAsAdmin("12.0");

            Assert.Equal(AuthDBVersion.Version_12_0, db.Version);
            Assert.IsType<User3>(AuthDBHelpers.LookupItem(Constants.ADMIN_NAME, db.Users));
            // Reset creates exactly these two groups, Administrators first, so the list must match
            // in that order.
            Assert.Equal(new[] { Constants.ADMINISTRATORS_NAME, Constants.EVERYONE_NAME }, db.Groups.Select(g => g.Name));
        }

        [Fact]
        public void An11_5Device_FallsBackToThe11_5Format()
        {
            IAuthDB db = Device.ConnectAsAdmin("11.5");

            Assert.Equal(AuthDBVersion.Version_11_5, db.Version);
            // Two is GetDB and SetDB, the only permissions Reset creates.
            Assert.Equal(2, db.Permissions.Count);
        }

        [Fact]
        public void AfterAFailedInit_InitAgainConnects()
        {
            // Any format other than 12.0 or 11.5 makes the service answer NotFound to every call,
            // so this connect fails.
            AuthService.Format = "none";
            Device.Login(Constants.ADMIN_NAME, "");
            AuthDB db = Device.Connect(HttpStatusCode.NotFound);
            AuthService.Format = "12.0";
            AuthService.Reset();

            Device.Init(db, HttpStatusCode.OK);
            Assert.Equal(AuthDBVersion.Version_12_0, db.DB.Version);
        }

        [Theory]
        [InlineData("12.0", AuthDBVersion.Version_12_0)]
        [InlineData("11.5", AuthDBVersion.Version_11_5)]
        public void WithoutGetDB_IsForbiddenWithTheDBSet(string format, AuthDBVersion version)
        {
            Device.AddUser(Device.ConnectAsAdmin(format), "bob", "pw");
            Device.Login("bob", "pw");

            AuthDB db = Device.Connect(HttpStatusCode.Forbidden);

            Assert.Equal(version, db.DB.Version);
        }
    }
}
