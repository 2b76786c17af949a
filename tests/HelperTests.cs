/*
 * Unit checks of the static helpers: ID and name picking for new items, name validation, the list
 * helpers, the digest hash, MD5Managed against the framework's MD5, and that every string of
 * StringLibrary is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using JallaVik.Models;
using NationalInstruments.Security.Authentication.Client;
using Xunit;

namespace JallaVik.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Each case lists the IDs already taken and the ID the new permission must get.
        /// </summary>
        [Theory]
        [InlineData(new ushort[0], 0)]
        [InlineData(new ushort[] { 3, 4, 5 }, 2)]
        [InlineData(new ushort[] { 0, 1, 2 }, 3)]
        [InlineData(new ushort[] { 0, 7 }, 1)]
        [InlineData(new ushort[] { 5, 0, 1, 3, 4 }, 2)]
        [InlineData(new ushort[] { 0, 1, 2, 4, 5 }, 3)]
        public void NewItem_TakesTheFirstFreeID(ushort[] ids, int expected)
        {
            Collection<Permission> permissions = new Collection<Permission>(ids.Select(i => new Permission { Name = "p" + i, ID = i }).ToList());

            Assert.Equal(expected, AuthDBHelpers.NewItem<Permission, Permission>("q", permissions).ID);
        }

        [Fact]
        public void NewItem_GeneratesANameNotTakenIgnoringCase()
        {
            // Fifty users NEWUSER0 to NEWUSER49, in capitals, with IDs 0 to 49. The generated name
            // must match none of them ignoring case, which SearchByName returning -1 shows. With
            // every ID up to 49 taken, the new user gets 50.
            Collection<User> users = new Collection<User>(Enumerable.Range(0, 50).Select(i => new User { Name = "NEWUSER" + i, ID = (ushort)i }).ToList());

            User user = AuthDBHelpers.NewItem<User, User>(users);

            Assert.StartsWith(Constants.NEWUSERNAME_PREFIX, user.Name);
            Assert.Equal(-1, AuthDBHelpers.SearchByName(user.Name, users));
            Assert.Equal(50, user.ID);
        }

        [Fact]
        public void CheckName_RejectsEmptyIllegalAndDuplicateNames()
        {
            User[] users = { new User { Name = "Admin" } };

            // Empty, a leading underscore and a clash with Admin ignoring case each throw their
            // own exception; letters, digits, _, -, $ and . after a leading letter pass.
            Assert.Throws<Utils.EmptyNameException>(() => Utils.CheckName("", users));
            Assert.Throws<Utils.IllegalNameException>(() => Utils.CheckName("_x", users));
            Assert.Throws<Utils.DuplicateNameException>(() => Utils.CheckName("admin", users));
            Utils.CheckName("a1_-$.b", users);
        }

        [Fact]
        public void CollectionHelpers_CompareAndRemoveAsDocumented()
        {
            // ArraySubtract keeps the order of the first array and drops any item the comparer
            // finds in the second; a null second array leaves the first whole.
            Assert.Equal(new List<string> { "a", "c" }, Utils.ArraySubtract(new[] { "a", "B", "c" }, new[] { "b" }, StringComparer.OrdinalIgnoreCase));
            Assert.Single(Utils.ArraySubtract(new[] { "a" }, null, StringComparer.Ordinal), "a");

            Comparison<string> ignoreCase = (a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            // IEnumerableEquals ignores order but not counts, so a single a does not equal a, a.
            Assert.True(Utils.IEnumerableEquals(new[] { "a", "B" }, new[] { "b", "A" }, ignoreCase));
            Assert.False(Utils.IEnumerableEquals(new[] { "a", "b" }, new[] { "a", "c" }, ignoreCase));
            Assert.False(Utils.IEnumerableEquals(new[] { "a" }, new[] { "a", "a" }, ignoreCase));

            List<string> list = new List<string> { "x", "X", "y", "x" };
            // ListRemove drops every match under the comparer, here x, X and the last x, leaving
            // only y.
            Utils.ListRemove(list, "x", StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "y" }, list);

            Assert.Equal("a, b", Utils.GetCSVStr(new List<string> { "a", "b" }));
            // An empty list joins to the empty string.
            Assert.Equal("", Utils.GetCSVStr(new List<string>()));
        }

        [Fact]
        public void DigestAuthHash_IsTheHexMD5OfUserNIAuthPassword()
        {
            // The expected value is the lowercase hex of MD5 over the user, NIAuth and the
            // password joined by colons.
            string expected = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("admin:NIAuth:pw"))).Replace("-", "").ToLowerInvariant();

            Assert.Equal(expected, Utils.GetDigestAuthHash("admin", "pw"));
        }

        [Fact]
        public void MD5Managed_MatchesTheFrameworkAroundTheBlockSize()
        {
            // These lengths hit MD5's padding edges. At 55 bytes one 64-byte block still has room
            // for the 0x80 byte and the 8-byte length, while 56 already needs a second block; 119
            // and 120 repeat this one block later.
            foreach (int length in new[] { 0, 1, 55, 56, 57, 63, 64, 65, 119, 120, 128, 1000 })
            {
                byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();

                Assert.Equal(MD5.Create().ComputeHash(data), new MD5Managed().ComputeHash(data));
            }
        }

        [Fact]
        public void StringLibrary_FindsEveryString()
        {
            PropertyInfo[] strings = typeof(StringLibrary).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)).ToArray();

            // The count pins the number of public static string properties, so adding or removing
            // one must change it; each value must be non-empty, and a failure names the property.
            Assert.Equal(66, strings.Length);
            Assert.All(strings, p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null, null)), p.Name));
        }
    }
}
