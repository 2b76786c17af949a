using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using NationalInstruments.Security.Authentication.Client;

namespace JallaVik.Models
{
    /// <summary>
    /// Event handler delegate for RefreshCompleted Event
    /// </summary>
    /// <param name="sender">The sender of the message.</param>
    /// <param name="args">The RefreshCompletedEventArgs</param>
    public delegate void RefreshCompletedHandler(object sender, RefreshCompletedEventArgs args);

    /// <summary>
    /// Event handler delegate for SaveCompleted Event
    /// </summary>
    /// <param name="sender">The sender of the message.</param>
    /// <param name="args">The SaveCompletedEventArgs</param>
    public delegate void SaveCompletedEventHandler(object sender, SaveCompletedEventArgs args);

    /// <summary>
    /// Interface for wrapping the authentication DB
    /// </summary>
    public interface IAuthDB
    {
        #region Methods

        /// <summary>
        /// Binds list of users to a items control
        /// </summary>
        /// <param name="control">The control to bind to.</param>
        void BindUsersList(ItemsControl control);

        /// <summary>
        /// Binds list of groups to a items control.
        /// </summary>
        /// <param name="control">The control to bind to.</param>
        void BindGroupsList(ItemsControl control);

        /// <summary>
        /// Binds list of permissions to a items control.
        /// </summary>
        /// <param name="control">The control to bind to.</param>
        void BindPermissionsList(ItemsControl control);

        /// <summary>
        /// Asynchronously saves the database back to target.
        /// </summary>
        void SaveAsync();

        /// <summary>
        /// Asynchronously saves the database back to target and fires
        /// the event handler with the given token.
        /// </summary>
        /// <param name="token">Event tracking token</param>
        void SaveAsync(object token);

        /// <summary>
        /// Asynchronously refreshes the database by pulling the latest data from target.
        /// </summary>
        void RefreshAsync();

        /// <summary>
        /// Asynchronously refreshes the database by pulling the latest data from target
        /// and fires the event handler with the given token.
        /// </summary>
        /// <param name="token">Event tracking token.</param>
        void RefreshAsync(object token);

        /// <summary>
        /// Creates an empty user
        /// </summary>
        User NewUser();

        /// <summary>
        /// Creates a user with a given name and password, while keeping the user and group lists cleared.
        /// </summary>
        /// <param name="name">The user name.</param>
        /// <param name="password">The user password.</param>
        /// <returns></returns>
        User NewUser(string name, string password);

        /// <summary>
        /// Creates a new user with a name, password, and groups.
        /// </summary>
        /// <param name="name">The user name</param>
        /// <param name="password">The user password</param>
        /// <param name="groups">The user groups as an array of group names</param>
        /// <returns></returns>
        User NewUser(string name, string password, string[] groups);

        /// <summary>
        /// Creates a new user with a name, password, groups, and permissions.
        /// </summary>
        /// <param name="name">The user name</param>
        /// <param name="password">The user password</param>
        /// <param name="groups">The user groups as an array of group names</param>
        /// <param name="permissions">The user permissions as an array of permission names</param>
        /// <returns></returns>
        User NewUser(string name, string password, string[] groups, string[] permissions);

        /// <summary>
        /// Creates a new permission.
        /// </summary>
        Permission NewPermission();

        /// <summary>
        /// Creates a new permission with a given name.
        /// </summary>
        /// <param name="name">The permission name.</param>
        Permission NewPermission(string name);

        /// <summary>
        /// Removes a user with the given name from the database.
        /// </summary>
        /// <param name="name">The user name to remove.</param>
        void RemoveUser(string name);

        /// <summary>
        /// Removes a permission with the given name from the database.
        /// </summary>
        /// <param name="name">The permission name to remove.</param>
        void RemovePermission(string name);

        /// <summary>
        /// Renames a user in the database.
        /// </summary>
        /// <param name="oldName">The oldname.</param>
        /// <param name="newName">The new name.</param>
        void RenameUser(string oldName, string newName);

        /// <summary>
        /// Renames a permission in the database.
        /// </summary>
        /// <param name="oldName">The oldname.</param>
        /// <param name="newName">The new name.</param>
        void RenamePermission(string oldName, string newName);

        /// <summary>
        /// Asynchronously gets a user within the database with the given name.
        /// </summary>
        /// <param name="name">The user name to search for.</param>
        void GetUserAsync(string name);

        /// <summary>
        /// Asynchronously gets a user within the database with the given name.
        /// Fires the GetUserCompleted event with the given token.
        /// </summary>
        /// <param name="name">The user name to search for.</param>
        /// <param name="token">State tracking token</param>
        void GetUserAsync(string name, object token);

        /// <summary>
        /// Asynchronously sets a user in the database and launches a SetUserCompletedEvent event.
        /// </summary>
        /// <param name="user">The user to add or update in the database.</param>
        void SetUserAsync(User user);

        /// <summary>
        /// Asynchronously sets a user in the database and launches a SetUserCompletedEvent event.
        /// </summary>
        /// <param name="user">The user to add or update in the database.</param>
        /// <param name="token">State tracking token</param>
        void SetUserAsync(User user, object token);

        #endregion Methods

        #region Properties

        /// <summary>
        /// Gets the version of the underlying authentication DB.
        /// </summary>
        AuthDBVersion Version { get; }

        /// <summary>
        /// Gets the observable collection of users in the database.
        /// </summary>
        ObservableCollection<User> Users { get; }

        /// <summary>
        /// Gets the observable collection of groups in the database.
        /// </summary>
        ObservableCollection<Group> Groups { get; }

        /// <summary>
        /// Gets the observable collection of permissions in the database.
        /// </summary>
        ObservableCollection<Permission> Permissions { get; }

        #endregion Properties

        #region Events

        /// <summary>
        /// Occurs when a refresh operation has completed.
        /// </summary>
        event RefreshCompletedHandler RefreshCompleted;

        /// <summary>
        /// Occurs when Save operation has completed.
        /// </summary>
        event SaveCompletedEventHandler SaveCompleted;

        /// <summary>
        /// Occurs when GetUser has completed.
        /// </summary>
        event EventHandler<GetUserCompletedEventArgs> GetUserCompleted;

        /// <summary>
        /// Occurs when a SetUser operation has completed.
        /// </summary>
        event EventHandler<SaveCompletedEventArgs> SetUserCompleted;

        #endregion Events
    }
}
