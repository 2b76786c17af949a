/*
 * Maintains in-memory user, group and permission collections from the authentication client: it
 * creates items with generated names and free IDs, grants and revokes permission names, manages
 * group membership, and removes non-built-in users and permissions along with their references.
 * Items are matched by case-insensitive name through SearchByName. LookupItem turns a miss into
 * InvalidItemNameException, which the create and membership methods rely on for validation. New
 * items get a name from FindNewName, whose counter is a static shared by every call, and an ID
 * from a binary search over the sorted existing IDs. Permissions and memberships are stored as
 * name strings on users and groups, so the remove methods strip those strings before taking the
 * item out of its collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NationalInstruments.Security.Authentication.Client;

namespace JallaVik.Models
{
    #region ByName class
    /// <summary>
    /// Orders principals by Name, ignoring case under the invariant culture, which is the same rule
    /// SearchByName uses to match names.
    /// </summary>
    internal class ByName<T> : IComparer<T> where T : Principal
    {
        public int Compare(T x, T y)
        {
            return string.Compare(x.Name, y.Name, StringComparison.InvariantCultureIgnoreCase);
        }
    }
    #endregion

    #region InvalidItemNameException class
    /// <summary>
    /// Thrown by LookupItem, RemoveUser and RemovePermission when no item in the collection has the
    /// given name.
    /// </summary>
    public class InvalidItemNameException : Exception
    {
    }
    #endregion

    #region OperationNotAllowedException class
    /// <summary>
    /// Thrown by RemoveUser and RemovePermission when the named item is marked BuiltIn.
    /// </summary>
    public class OperationNotAllowedException : Exception
    {
    }
    #endregion

    internal static partial class AuthDBHelpers
    {
        /// <summary>
        /// Shared by every FindNewName call and never reset, so each search resumes from the last
        /// number found instead of from 0.
        /// </summary>
        static private int _nameCounter = 0;

        /// <summary>
        /// Returns prefix plus the lowest counter value, starting at _nameCounter, that no item in
        /// collection uses as a name (case-insensitive). E.g. with prefix P, items P0 and P1, and
        /// the counter at 0, it returns P2 and leaves the counter at 2. The counter is not moved
        /// past the returned number, so a second call before the item is added yields the same
        /// name. Returns "" once the counter reaches int.MaxValue.
        /// </summary>
        static private string FindNewName<T>(string prefix, Collection<T> collection) where T:Principal, new()
        {
            while (SearchByName(string.Format(prefix + @"{0}", _nameCounter), collection) >= 0)
            {
                if (_nameCounter == int.MaxValue)
                {
                    return "";
                }
                _nameCounter++;
            }
            return prefix + _nameCounter.ToString();
        }

        /// <summary>
        /// Searches ids[first..last] for a gap. The ids must be sorted ascending and distinct,
        /// because a slice without a gap spans exactly as many values as it has entries. Returns
        /// the value just after the first gap, or INVALID_ID if there is none. E.g. 0,1,2,5,6: the
        /// span 0..6 holds 7 values for 5 entries, the left half 0,1,2 is full, and 2+1 &lt; 5
        /// gives 3.
        /// </summary>
        static private ushort FindFirstAvailableIDHelper(int first, int last, ushort[] ids)
        {
            if (first > last)
            {
                return Constants.INVALID_ID;
            }
            int range = (last - first + 1);
            if (ids[last] - ids[first] + 1 == range)
            {
                return Constants.INVALID_ID;
            }
            else if (range == 2)
            {
                // Two entries that are not consecutive, so the missing value directly follows the
                // first.
                return (ushort)(ids[first] + 1);
            }
            else
            {
                // The left half keeps center. Its gaps, the gap between center and center+1, and
                // the right half's gaps together cover the slice, and they are tried in that order
                // so the lowest gap wins.
                int center = first + range / 2;
                ushort res = FindFirstAvailableIDHelper(first, center, ids);

                if (res == Constants.INVALID_ID)
                {
                    // Neither half sees the gap between center and center+1, so it is checked
                    // here. E.g. 3,4,6: the left half 3,4 has none, then 4+1 < 6 gives 5.
                    if (ids[center] + 1 < ids[center + 1])
                    {
                        return (ushort)(ids[center] + 1);
                    }
                    res = FindFirstAvailableIDHelper(center + 1, last, ids);

                }
                return res;
            }
        }

        /// <summary>
        /// Returns 0 for no IDs, otherwise the first gap above the smallest ID. Only a gap-free set
        /// looks outside: one below the smallest ID, or one above the largest when the smallest is
        /// 0. E.g. 5,6,7 gives 4 and 0,1,2 gives 3, while 5,7 gives 6, not 0. With ushort.MaxValue
        /// or more IDs and no gap, INVALID_ID is returned.
        /// </summary>
        static private ushort FindFirstAvailableID(ushort[] ids)
        {
            if (ids.Length == 0)
            {
                return 0;
            }
            ushort res = FindFirstAvailableIDHelper(0, ids.Length - 1, ids);
            if (res == Constants.INVALID_ID)
            {
                // Below this count, a gap-free run starting at 0 ends at 65533 at most, so adding
                // 1 still fits a ushort.
                if (ids.Length < ushort.MaxValue)
                {
                    return (ushort)((ids[0] > 0) ? (ids[0] - 1) : (ids[ids.Length - 1] + 1));
                }
            }
            return res;
        }
        /// <summary>
        /// Picks the generated-name prefix by the item's runtime type. Any type other than User or
        /// Permission gets "", so its generated names are bare numbers.
        /// </summary>
        static private string NewNamePrefix(object o)
        {
            if (o is User)
            {
                return Constants.NEWUSERNAME_PREFIX;
            }
            else if (o is Permission)
            {
                return Constants.NEWPERMISSIONNAME_PREFIX;
            }
            return "";
        }

        /// <summary>
        /// An empty name is replaced by a generated one. The item gets the first free ID of the
        /// collection but is not added to it.
        /// </summary>
        static public DerivedT NewItem<DerivedT, BaseT>(string name, Collection<BaseT> collection) where DerivedT : BaseT, new() where BaseT : Principal, new()
        {
            DerivedT item = new DerivedT();
            // The prefix comes from the derived item's type, not from BaseT.
            item.Name = string.IsNullOrEmpty(name) ? FindNewName(NewNamePrefix(item), collection) : name;
            // Sorted because the gap search needs ascending order.
            item.ID = FindFirstAvailableID(collection.Select(i => i.ID).OrderBy(id => id).ToArray());
            return item;
        }

        static public DerivedT NewItem<DerivedT, BaseT>(Collection<BaseT> collection) where DerivedT : BaseT, new() where BaseT : Principal, new()
        {
            return NewItem<DerivedT, BaseT>("", collection);
        }

        static public UserT NewUser<UserT>(string password, string[] groups, string[] permissions, Collection<User> allUsers, Collection<Group> allGroups, Collection<Permission> allPermissions) where UserT : User, new()
        {
            return NewUser<UserT>("", password, groups, permissions, allUsers, allGroups, allPermissions);
        }
        static public UserT NewUser<UserT>(string name, string password, string[] groups, string[] permissions, Collection<User> allUsers, Collection<Group> allGroups, Collection<Permission> allPermissions) where UserT : User, new()
        {
            // Both name lists are checked before anything changes, so an unknown group or
            // permission throws InvalidItemNameException while allUsers is still untouched.
            ValidItemNames(groups, allGroups);
            ValidItemNames(permissions, allPermissions);

            UserT newUser = NewItem<UserT, User>(name, allUsers);

            newUser.Comments = "";
            // Hashed after NewItem so that a generated name is the one combined with the password.
            newUser.PasswordHash = NIAuthenticator.GetPasswordHash(newUser.Name, password);
            // Whole seconds since the Unix epoch in UTC, with the fraction dropped by the cast.
            newUser.LastChanged = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            allUsers.Add(newUser);

            // GrantPermissions adds to this sequence's Permission list, so it is created first.
            newUser.Permissions = new PermissionStringSequence();
            // Membership is recorded on the groups as user names; the user object gets no group
            // list here.
            AddToGroups(newUser, groups, allGroups);

            GrantPermissions(newUser, permissions);
            return newUser;
        }

        static public PermissionT NewPermission<PermissionT>(string name, Collection<User> users, Collection<Group> groups, Collection<Permission> permissions) where PermissionT : Permission, new()
        {
            PermissionT newPermission = NewItem<PermissionT, Permission>(name, permissions);

            // Added before the grants, so if the Administrators group, the Admin user or the
            // Everyone group is missing, LookupItem throws with the permission already in the
            // collection.
            permissions.Add(newPermission);

            /* Grant this permission to Admin, Administrators, and Everyone */
            Group administrators = LookupItem<Group>(Constants.ADMINISTRATORS_NAME, groups);
            GrantPermissions(administrators, new string[1] { newPermission.Name });

            User admin = LookupItem<User>(Constants.ADMIN_NAME, users);
            GrantPermissions(admin, new string[1] { newPermission.Name });

            Group everyone = LookupItem<Group>(Constants.EVERYONE_NAME, groups);
            GrantPermissions(everyone, new string[1] { newPermission.Name });

            return newPermission;
        }

        static public Permission2 NewPermission2(string name, string comments, Collection<User> users, Collection<Group> groups, Collection<Permission> permissions)
        {
            Permission2 res = NewPermission<Permission2>(name, users, groups, permissions);
            res.Comments = comments;
            return res;
        }

        /// <summary>
        /// Adds each name not yet in the user's list, so repeats in the input or existing entries
        /// do not create duplicates. Names are not checked against the permission collection.
        /// </summary>
        static public void GrantPermissions(User user, string[] permissions)
        {
            foreach (string s in permissions)
            {
                if (user.Permissions.Permission.IndexOf(s) == -1)
                {
                    user.Permissions.Permission.Add(s);
                }
            }
        }

        static public void GrantPermissions(Group group, string[] permissions)
        {
            foreach (string s in permissions)
            {
                if (group.Permissions.Permission.IndexOf(s) == -1)
                {
                    group.Permissions.Permission.Add(s);
                }
            }
        }

        /// <summary>
        /// Removes names one by one, again without checking them against the permission collection.
        /// </summary>
        static public void DenyPermissions(User user, string[] permissions)
        {
            Array.ForEach(permissions, p => user.Permissions.Permission.Remove(p));
        }

        static public void DenyPermissions(Group group, string[] permissions)
        {
            Array.ForEach(permissions, p => group.Permissions.Permission.Remove(p));
        }

        /// <summary>
        /// Groups are looked up inside the loop, so an unknown name throws after the earlier groups
        /// have already gained the user.
        /// </summary>
        static public void AddToGroups(User user, string[] groups, Collection<Group> allGroups)
        {
            foreach (string s in groups)
            {
                Group group = LookupItem<Group>(s, allGroups);
                if (group.Users.User.Contains(user.Name) == false)
                {
                    group.Users.User.Add(user.Name);
                }
            }
        }

        /// <summary>
        /// Throws InvalidItemNameException for an unknown group, and groups earlier in the array
        /// have already lost the user by then.
        /// </summary>
        static public void RemoveFromGroups(User user, string[] groups, Collection<Group> allGroups)
        {
            foreach (string s in groups)
            {
                LookupItem<Group>(s, allGroups).Users.User.Remove(user.Name);
            }
        }

        /// <summary>
        /// Linear scan that returns the index of the first item whose Name matches ignoring case
        /// (invariant culture), or -1. So "Admin" and "admin" count as the same name.
        /// </summary>
        static public int SearchByName<T>(string name, Collection<T> allItems) where T : Principal
        {
            int i = 0;
            foreach (T item in allItems)
            {
                if (StringComparer.InvariantCultureIgnoreCase.Compare(item.Name, name) == 0)
                {
                    return i;
                }
                i++;
            }
            return -1;
        }

        static public T LookupItem<T>(string name, Collection<T> allItems) where T : Principal
        {
            int index = SearchByName(name, allItems);
            if (index < 0)
            {
                throw new InvalidItemNameException();
            }
            return allItems[index];
        }

        /// <summary>
        /// Called only for its exception: throws InvalidItemNameException at the first unmatched
        /// name and otherwise does nothing.
        /// </summary>
        static public void ValidItemNames<T>(string[] names, Collection<T> allItems) where T : Principal
        {
            foreach (string n in names)
            {
                LookupItem(n, allItems);
            }
        }

        /// <summary>
        /// A built-in user throws OperationNotAllowedException before anything changes. Otherwise
        /// the user's name is stripped from every group's member list, and then the user is removed
        /// by index.
        /// </summary>
        static public void RemoveUser<UserT, GroupT>(string name, Collection<UserT> users, Collection<GroupT> groups) where UserT : User, new() where GroupT : Group
        {
            int index = SearchByName<UserT>(name, users);
            if (index < 0)
            {
                throw new InvalidItemNameException();
            }
            UserT item = users[index];
            if (item.BuiltIn)
            {
                throw new OperationNotAllowedException();
            }
            foreach (GroupT g in groups)
            {
                // Uses the stored item.Name rather than the argument, which may differ in case.
                g.Users.User.Remove(item.Name);
            }
            users.RemoveAt(index);
        }

        /// <summary>
        /// Works like RemoveUser: a built-in permission throws, and otherwise its name is stripped
        /// from every group and user before the permission is removed.
        /// </summary>
        static public void RemovePermission<UserT, GroupT, PermissionT>(string name, Collection<UserT> users, Collection<GroupT> groups, Collection<PermissionT> permissions) where UserT : User where GroupT : Group where PermissionT : Permission, new()
        {
            int index = SearchByName<PermissionT>(name, permissions);
            if (index < 0)
            {
                throw new InvalidItemNameException();
            }
            PermissionT item = permissions[index];
            if (item.BuiltIn)
            {
                throw new OperationNotAllowedException();
            }
            foreach (GroupT g in groups)
            {
                g.Permissions.Permission.Remove(item.Name);
            }
            foreach (UserT u in users)
            {
                u.Permissions.Permission.Remove(item.Name);
            }
            permissions.RemoveAt(index);
        }
    }
}
