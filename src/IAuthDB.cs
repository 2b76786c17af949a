using System.Collections.Generic;
using NationalInstruments.Security.Authentication.Client;

namespace JallaVik
{
    /// <summary>
    /// Interface for wrapping the authentication DB (shared by all user controls)
    /// </summary>
    public interface IAuthDB
    {
        #region Methods

        /// <summary>
        /// Indicates wheather the database contains a user with the given name.
        /// </summary>
        /// <param name="user">The user name to search for</param>
        /// <returns>True if contained, false otherwise.</returns>
        bool ContainsUser(string user);

        /// <summary>
        /// Indicates wheather the database contains a Permission with the given name.
        /// </summary>
        /// <param name="perm">The permission name to search for</param>
        /// <returns>True if contained, false otherwise.</returns>
        bool ContainsPermission(string perm);

        /// <summary>
        /// Indicates wheather the database contains a Group with the given name.
        /// </summary>
        /// <param name="group">The group name to search for</param>
        /// <returns>True if contained, false otherwise.</returns>
        bool ContainsGroup(string group);
       
        #endregion
       
        #region Properties
        /// <summary>
        /// Gets enumerable collection of Users
        /// </summary>
        IEnumerable<User> Users { get; }

        /// <summary>
        /// Gets enumerable collection of Permissions
        /// </summary>
        IEnumerable<Permission> Permissions { get; }

        /// <summary>
        /// Gets enumerable collection of Groups
        /// </summary>
        IEnumerable<Group> Groups { get; }
        #endregion
    }
}
