/*
 * Loads, edits and uploads an authentication database of users, groups and permissions through an
 * asynchronous service client. The constructor turns the signed-in account's permissions into a
 * bit mask and calls PerformAsyncOps. That method either downloads the whole database into
 * case-insensitive dictionaries and bound grid collections, or fetches only the signed-in user, or
 * shows alternate text. Edits happen in PropertiesTabItem tabs; a save or a confirmed close calls
 * SaveProperties, which changes the dictionaries in place and records whether a logout will be
 * needed. The upload button sends the data back, and the completion handlers then log out or
 * refetch users whose passwords changed. Most service and authenticator handlers post their work
 * through Dispatcher.BeginInvoke before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NationalInstruments.WIF.Utils;
using ni.auth.client;

namespace JallaVik
{
    public partial class MainPage : UserControl, IAuthDB
    {
        /// <summary>
        /// CheckPermissions compares these against lower-cased permission names, so they must stay
        /// lower case.
        /// </summary>
        private const string _GETDB_STR = "getdb";
        private const string _SETDB_STR = "setdb";

        /// <summary>
        /// Format strings for generated names; FindNewName fills {0} with a running counter.
        /// </summary>
        private static readonly string _NEW_PERMISSION_STR = "newpermission{0}";
        private static readonly string _NEW_USER_STR = "newuser{0}";

        /// <summary>
        /// All three lookups ignore case, so "Admin" and "admin" are one key here, and the IAuthDB
        /// Contains methods answer the same way.
        /// </summary>
        private Dictionary<string, Group> _groups = new Dictionary<string, Group>(StringComparer.InvariantCultureIgnoreCase);
        private Dictionary<string, _User> _users = new Dictionary<string, _User>(StringComparer.InvariantCultureIgnoreCase);
        private Dictionary<string, Permission> _permissions = new Dictionary<string, Permission>(StringComparer.InvariantCultureIgnoreCase);
        private NIAuthSvcClient _niauthsvc;
        private List<UInt16> _deletedPermissionIDs = new List<ushort>();

        // Pairs of all the "control" controls and their respective tab headers
        private Control[] _allControls;

        /// <summary>
        /// These are the ItemsSource of the three grids, so adding or removing items here adds or
        /// removes grid rows.
        /// </summary>
        ObservableCollection<Group> _groupsGridItems = new ObservableCollection<Group>();
        ObservableCollection<User> _usersGridItems = new ObservableCollection<User>();
        ObservableCollection<Permission> _permissionsGridItems = new ObservableCollection<Permission>();
        /// <summary>
        /// niauth_PermissionsChanged sets this to 1; the next login or logout handler swaps it back
        /// to 0 and skips its own reload, because the permissions handler already started one.
        /// </summary>
        int _permissionsChanged = 0;
        /// <summary>
        /// Runs when a load finishes. PerformAsyncOps sets it, and it is set to null before
        /// password-refresh GetUser calls so those replies don't rebuild the page.
        /// </summary>
        OpsCompletedCallback _opsCallback = null;
        /// <summary>
        /// Bit mask of Permissions flags built by CheckPermissions and read through HasGetDBPerm
        /// and HasSetDBPerm.
        /// </summary>
        int _effectivePermissions = 0;
        /// <summary>
        /// Gate for PerformAsyncOps: 0 when idle, 1 while a load is waiting for its reply; each
        /// load callback sets it back to 0.
        /// </summary>
        int _opInProgress = 0;
        /// <summary>
        /// Kept sorted ascending, as FindFirstAvailableID requires; every add is followed by Sort.
        /// </summary>
        List<UInt16> _permissionIDs = new List<ushort>();
        /// <summary>
        /// Grid of the current principals tab, or null for an unknown tab index; Delete, Enter and
        /// the Remove button act on it.
        /// </summary>
        DataGrid _selectedGrid = null;
        WaitDialog _waitDlg = new WaitDialog();
        /// <summary>
        /// Last number FindNewName used for permission names. It only grows, even after deletions
        /// or a reload, so generated names are not reused while this page lives.
        /// </summary>
        int _newPermissionNumber = 0;
        List<UInt16> _userIDs = new List<ushort>();
        int _newUserNumber = 0;
        TabControl _PropertiesTabs = new TabControl() { HorizontalAlignment = HorizontalAlignment.Stretch };
        /// <summary>
        /// Set when a save changes the signed-in user's password or effective permissions; the
        /// upload then warns the user and logs out afterwards.
        /// </summary>
        bool _logoutRequired = false;
        /// <summary>
        /// Set together with _logoutRequired only when the signed-in user's own password changed;
        /// the SetAuthDB success handler reads it to decide whether to post _passwordKeys.
        /// </summary>
        bool _loggedInUserPasswdChanged = false;
        /// <summary>
        /// Result of EncryptPassword.Encrypt for the most recent password change; the root-password
        /// request reads its first two elements.
        /// </summary>
        uint[] _passwordKeys = null;

        /// <summary>
        /// Bit flags that are OR-ed into _effectivePermissions; with both granted the mask is 3.
        /// </summary>
        private enum Permissions { kGetDB = 0x1, kSetDB = 0x2 }

        public MainPage()
        {
            InitializeComponent();
            _niauthsvc = new NIAuthSvcClient(NIAuthenticator.Instance);
            // ShowErrorStatus disables these controls and ClearErrorStatus enables them again.
            _allControls = new Control[]{ _AddUserBtn, _AddPermissionBtn, _RemoveBtn,
                _UploadChangesBtn, _PrincipalsTabs, _PropertiesTabs };

            // The handlers are attached before PerformAsyncOps sends its first request, so that
            // request's completion is handled.
            _niauthsvc.SetAuthDBCompleted += new EventHandler<SetAuthDBCompletedEventArgs>(niauthsvc_SetAuthDBCompleted);
            _niauthsvc.SetUserCompleted += new EventHandler<SetUserCompletedEventArgs>(niauthsvc_SetUserCompleted);
            _PrincipalsTabs.SelectionChanged += new SelectionChangedEventHandler(PrincipalsTabs_SelectionChanged);
            _niauthsvc.GetUserCompleted += new EventHandler<GetUserCompletedEventArgs>(niauthsvc_GetUserCompleted);
            _niauthsvc.GetAuthDBCompleted += new EventHandler<GetAuthDBCompletedEventArgs>(niauthsvc_GetAuthDBCompleted);
            NIAuthenticator.Instance.LoginCompleted += new NIAuthenticator.LoginCompletedEventHandler(niauth_LoginCompleted);
            NIAuthenticator.Instance.LogoutCompleted += new NIAuthenticator.LogoutCompletedEventHandler(niauth_LogoutCompleted);
            NIAuthenticator.Instance.PermissionsChanged += new NIAuthenticator.PermissionsChangedEventHandler(niauth_PermissionsChanged);

            // Must run before PerformAsyncOps, which picks its branch from HasGetDBPerm.
            CheckPermissions(NIAuthenticator.Instance.Permissions);
            // Default grid, matching the Users tab at index 0.
            _selectedGrid = _UsersGrid;
            PerformAsyncOps();
        }

        private void niauth_PermissionsChanged(object sender, PermissionsChangedEventArgs args)
        {
            // The flag is raised on the calling thread, before the posted work runs, so a login or
            // logout completion that follows skips a second reload.
            _permissionsChanged = 1;
            Dispatcher.BeginInvoke(() =>
            {
                // If a load is already running, PerformAsyncOps returns at once and this change
                // adds no reload.
                CheckPermissions(args.Permissions);
                PerformAsyncOps();
            });
        }

        /// <summary>
        /// Fills the dictionaries, grid collections and sorted ID lists from a full database reply.
        /// Each section is skipped when its array is null, and _opsCallback runs at the end.
        /// </summary>
        private void niauthsvc_GetAuthDBCompleted(object sender, GetAuthDBCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (e.Permissions != null)
                {
                    foreach (var p in e.Permissions)
                    {
                        // Assigned through the indexer, so if a name repeats in the reply
                        // (ignoring case) the dictionary keeps the later object while the grid
                        // collection gets both rows.
                        _permissions[p.Name] = p;
                        _permissionsGridItems.Add(p);
                        _permissionIDs.Add(p.ID);
                    }
                    // One sort after the loop restores the order FindFirstAvailableID relies on.
                    _permissionIDs.Sort();
                    _PermissionsGrid.ItemsSource = _permissionsGridItems;
                    // Only the grid whose tab is showing gets its first row selected.
                    if (_PermissionsGrid == _selectedGrid)
                        _PermissionsGrid.SelectedIndex = 0;
                }
                if (e.Groups != null)
                {
                    foreach (var g in e.Groups)
                    {
                        _groups[g.Name] = g;
                        _groupsGridItems.Add(g);
                    }
                    _GroupsGrid.ItemsSource = _groupsGridItems;
                    if (_GroupsGrid == _selectedGrid)
                        _GroupsGrid.SelectedIndex = 0;
                }
                if (e.Users != null)
                {
                    foreach (var p in e.Users)
                    {
                        _users[p.Name] = new _User() { User = p };
                        _usersGridItems.Add(p);
                        _userIDs.Add(p.ID);
                    }
                    _userIDs.Sort();
                    _UsersGrid.ItemsSource = _usersGridItems;
                    if (_UsersGrid == _selectedGrid)
                        _UsersGrid.SelectedIndex = 0;
                }

                // In the getdb branch this shows the page and reopens the PerformAsyncOps gate.
                if (_opsCallback != null)
                    _opsCallback();
            });
        }

        /// <summary>
        /// Handles completion of the single-user upload that UploadChangesBtn_Click sends when the
        /// account lacks getdb or setdb.
        /// </summary>
        private void niauthsvc_SetUserCompleted(object sender, SetUserCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // UploadChangesBtn_Click showed the wait dialog; it closes on both success and
                // failure.
                _waitDlg.Close();
                if (e.Code != HttpStatusCode.OK)
                {
                    MessageBox.Show(String.Format(StringLibrary.UploadingUserError, e.Code.ToString()),
                        StringLibrary.ErrorStr, MessageBoxButton.OK);
                }
                else
                {
                    // A required logout takes priority, and both flags are cleared so later saves
                    // start fresh.
                    if (_logoutRequired)
                    {
                        NIAuthenticator.Instance.LogoutAsync();
                        _logoutRequired = false;
                        _loggedInUserPasswdChanged = false;
                    }
                    else
                    {
                        // The uploaded user is looked up by the reply's name. If its password
                        // changed, it is refetched so PasswordChanged clears and LastChanged is
                        // refreshed.
                        _User u = _users[e.Username];
                        if (u.PasswordChanged)
                        {
                            // The callback is nulled so the GetUser reply only updates the record
                            // and does not rerun the page setup.
                            _opsCallback = null;
                            _niauthsvc.GetUserAsync(u.User.Name);
                        }
                    }
                }
            });
        }

        private void niauth_LogoutCompleted(object sender, LogoutCompletedEventArgs e)
        {
            // If the permissions have changed already due to either a login or
            // a logout event, ignore this event.
            if (Interlocked.CompareExchange(ref _permissionsChanged, 0, 1) == 1)
                return;

            // Otherwise the new session's permissions are read again and the page reloads on the
            // Dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                CheckPermissions(NIAuthenticator.Instance.Permissions);
                PerformAsyncOps();
            });
        }

        private void niauth_LoginCompleted(object sender, LoginCompletedEventArgs e)
        {
            // If the permissions have changed already due to either a login or
            // a logout event, ignore this event.
            if (Interlocked.CompareExchange(ref _permissionsChanged, 0, 1) == 1)
                return;

            Dispatcher.BeginInvoke(() =>
            {
                CheckPermissions(NIAuthenticator.Instance.Permissions);
                PerformAsyncOps();
            });
        }

        /// <summary>
        /// Updates or adds a user record from a GetUser reply. This handler makes no Dispatcher
        /// post of its own; the callbacks it runs post their UI work themselves.
        /// </summary>
        private void niauthsvc_GetUserCompleted(object sender, GetUserCompletedEventArgs e)
        {
            if (e.Code == HttpStatusCode.OK)
            {
                try
                {
                    // The dictionary indexer throws KeyNotFoundException for an unknown name, and
                    // the catch below uses that as the add path.
                    _User u = _users[e.User.Name];
                    // For a known user only these two fields change; the rest of the local record,
                    // including unsaved edits, stays.
                    u.PasswordChanged = false;

                    // Update value returned from server
                    u.User.LastChanged = e.User.LastChanged;
                }
                catch (KeyNotFoundException)
                {
                    // Reached in the own-account branch of PerformAsyncOps, where ClearAll emptied
                    // _users before the request.
                    _users[e.User.Name] = new _User() { User = e.User };
                }
            }
            // Runs even when the request failed. In the own-account branch, the callback then
            // finds no user in _users and only reopens the gate.
            if (_opsCallback != null)
                _opsCallback();
        }

        /// <summary>
        /// Handles completion of the full database upload.
        /// </summary>
        private void niauthsvc_SetAuthDBCompleted(object sender, SetAuthDBCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                _waitDlg.Close();
                if (e.Code != HttpStatusCode.OK)
                {
                    MessageBox.Show(String.Format(StringLibrary.UploadingDatabaseError, e.Code.ToString()),
                        StringLibrary.ErrorStr, MessageBoxButton.OK);
                }
                else
                {
                    // The extra request runs only when the signed-in account changed its own
                    // password and its name matches Constants.ADMIN_NAME, ignoring case.
                    if (_loggedInUserPasswdChanged &&
                        NIAuthenticator.Instance.LoggedIn &&
                        NIAuthenticator.Instance.Username.Equals(Constants.ADMIN_NAME, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // We need a cookie header, so construct the uri manually.
                        var ub = new UriBuilder(NIAuthenticator.Instance.Host);
                        // The path is set on the authenticator's host, so the post goes to the
                        // same server as the session.
                        ub.Path = "/rtexecsvc/RootPassword";
                        var req = NIAuthenticator.Instance.CreateWebRequest(ub.Uri);

                        req.Method = "POST";
                        req.ContentType = "application/x-www-form-urlencoded";
                        // The body is written in the request-stream callback. The response is
                        // awaited only so the follow-up runs after the post.
                        req.BeginGetRequestStream(ar =>
                            {
                                Stream reqStream = req.EndGetRequestStream(ar);
                                using (StreamWriter wrtr = new StreamWriter(reqStream))
                                {
                                    // Each key is written as upper-case hex; for example, 255 is
                                    // written as FF.
                                    wrtr.Write(String.Format("PasswordKey1={0}&PasswordKey2={1}",
                                        _passwordKeys[0].ToString("X"), _passwordKeys[1].ToString("X")));
                                }

                                req.BeginGetResponse(ar2 =>
                                {
                                    // We don't care about the response other than it was sent
                                    try { req.EndGetResponse(ar2).Close(); }
                                    catch (Exception) { }

                                    // The shared follow-up runs through the Dispatcher, like the
                                    // other completion work in this class.
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        LogoutOrUpdateUserInfo();
                                    });
                                }, null);
                            }, null);
                        // Returning here makes the follow-up run once, after the post, rather than
                        // also on the line below.
                        return;
                    }
                    LogoutOrUpdateUserInfo();
                }
            });
        }

        /// <summary>
        /// Shared follow-up after a successful database upload: log out if required, otherwise
        /// refresh users whose passwords changed.
        /// </summary>
        private void LogoutOrUpdateUserInfo()
        {
            if (_logoutRequired)
            {
                NIAuthenticator.Instance.LogoutAsync();
                _logoutRequired = false;
                // Both flags are reset, so the next upload neither logs out again nor posts the
                // keys again.
                _loggedInUserPasswdChanged = false;
            }
            else
            {
                // If any of the users had their password changed, the server-side salt
                // will also be changed. We need to get the updated salts.
                foreach (var u in _users.Values)
                {
                    if (u.PasswordChanged)
                    {
                        // The callback is nulled before each request so replies only refresh
                        // records; one GetUser request is sent per changed user.
                        _opsCallback = null;
                        _niauthsvc.GetUserAsync(u.User.Name);
                    }
                }
            }
        }

        #region Utility functions

        void PropertiesFrame_ErrorResolved(object sender, EventArgs args)
        {
            ClearErrorStatus();
        }

        void PropertiesFrame_OnError(object sender, OnErrorEventArgs args)
        {
            // While a properties control reports an error, only the properties tabs stay usable,
            // so the user must resolve the error first.
            ShowErrorStatus(args.ErrorMsg, new Control[] { _PropertiesTabs });
        }

        private void ClearErrorStatus()
        {
            // Turns every control in _allControls back on.
            Array.ForEach(_allControls, (c) => c.IsEnabled = true);
        }

        /// <summary>
        /// Disables all controls on the page except the given ones.
        /// </summary>
        private void ShowErrorStatus(string msg, Control[] enabledControls)
        {
            // All controls are disabled first and the exceptions enabled second, so a control in
            // both lists ends up enabled.
            Array.ForEach(_allControls, (c) => c.IsEnabled = false);
            Array.ForEach(enabledControls, (c) => c.IsEnabled = true);
        }

        /// <summary>
        /// Rebuilds _effectivePermissions from zero. A null array grants nothing, and names other
        /// than getdb and setdb are ignored; for example, permissions "GetDB" and "other" give mask
        /// 1.
        /// </summary>
        private void CheckPermissions(Permission[] perms)
        {
            _effectivePermissions = 0;

            if (perms != null)
            {
                foreach (Permission p in perms)
                {
                    // Lower-casing makes the match ignore case against the lower-case constants.
                    switch (p.Name.ToLower())
                    {
                        case _GETDB_STR:
                            _effectivePermissions |= (int)Permissions.kGetDB;
                            break;
                        case _SETDB_STR:
                            _effectivePermissions |= (int)Permissions.kSetDB;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Empties all data at once, while open properties tabs are closed later through the
        /// Dispatcher with no save prompt.
        /// </summary>
        private void ClearAll()
        {
            _users.Clear();
            _groups.Clear();
            _permissions.Clear();
            _usersGridItems.Clear();
            _groupsGridItems.Clear();
            _permissionsGridItems.Clear();
            _userIDs.Clear();
            _permissionIDs.Clear();

            Dispatcher.BeginInvoke(() =>
            {
                if (_PropertiesTabs.Items != null)
                {
                    // Tabs are closed from the last one down; each Close removes at its stored
                    // index and there are no later tabs left to shift, so the remaining indexes
                    // stay valid.
                    for (int ii = _PropertiesTabs.Items.Count - 1; ii >= 0; ii--)
                    {
                        ((_PropertiesTabs.Items[ii]) as PropertiesTabItem).Close(false);
                    }
                }
            });
        }

        /// <summary>
        /// Switches _MainGrid between one full-width column and two columns, with _PropertiesTabs
        /// placed in column 1, row 2.
        /// </summary>
        private void ShowPropertiesTabs(bool show)
        {
            if (show)
            {
                // If the columns are 2 or more, the properties tabs already shown.
                if (_MainGrid.ColumnDefinitions.Count > 1)
                    return;
                // The first column shrinks to its content and the new column takes the remaining
                // width.
                _MainGrid.ColumnDefinitions[0].Width = new GridLength(1.0, GridUnitType.Auto);
                _MainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
                _PropertiesTabs.Margin = new Thickness(5.0, 0.0, 0.0, 0.0);
                Grid.SetColumn(_PropertiesTabs, 1);
                Grid.SetRow(_PropertiesTabs, 2);
                _MainGrid.Children.Add(_PropertiesTabs);
            }
            else
            {
                // If we have fewer than 2 columns, the properties frame is already hidden.
                // If we remove the last two columns, IndexOutOfRange exception will be thrown.
                // So just return early in this case.
                if (_MainGrid.ColumnDefinitions.Count < 2)
                    return;
                _MainGrid.Children.Remove(_PropertiesTabs);
                _MainGrid.ColumnDefinitions.RemoveAt(1);
                // Back to a single column that fills the width.
                _MainGrid.ColumnDefinitions[0].Width = new GridLength(1.0, GridUnitType.Star);
            }
        }

        /// <summary>
        /// Remove is enabled only when something is selected, no selected item is built in or is
        /// the signed-in user, and the account has setdb. For example, two ordinary users selected
        /// by a setdb holder enables it, and adding the signed-in user to the selection disables
        /// it.
        /// </summary>
        private void SetRemoveButtonState(DataGrid dg)
        {
            if (dg != null && dg.SelectedItems != null && dg.SelectedItems.Count > 0)
            {
                // The loop stops at the first item that rules out removal.
                foreach (Principal p in dg.SelectedItems)
                {
                    if (p.BuiltIn)
                    {
                        _RemoveBtn.IsEnabled = false;
                        return;
                    }
                    User u = p as User;
                    if (u != null &&
                        u.Name.Equals(NIAuthenticator.Instance.Username, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _RemoveBtn.IsEnabled = false;
                        return;
                    }
                }
            }
            // If we don't have a selection because we don't have any rows or user has just
            // not selected any rows, disable the button
            else
            {
                _RemoveBtn.IsEnabled = false;
                return;
            }
            _RemoveBtn.IsEnabled = HasSetDBPerm;
        }

        /// <summary>
        /// This function downloads all the principal data and adds it to the grids.
        /// All the other UI elements are disabled until this function runs to completion.
        /// </summary>
        private void PerformAsyncOps()
        {
            // "Mutex"
            if (Interlocked.CompareExchange(ref _opInProgress, 1, 0) == 1)
                return;

            // Data is cleared before any branch, so a reload never mixes with old rows.
            ClearAll();

            // Three outcomes: the full database with getdb, only the own account when logged in,
            // otherwise the alternate text.
            if (HasGetDBPerm)
            {
                _opsCallback = () =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // setdb decides the add buttons; Remove also depends on the current
                        // selection.
                        _AddUserBtn.IsEnabled = HasSetDBPerm;
                        _AddPermissionBtn.IsEnabled = HasSetDBPerm;
                        SetRemoveButtonState(_selectedGrid);
                        // Logged in user or a user with setdb permissions can upload.
                        _UploadChangesBtn.IsEnabled = NIAuthenticator.Instance.LoggedIn || HasSetDBPerm;
                        _AltText.Visibility = Visibility.Collapsed;
                        _MainGrid.Visibility = Visibility.Visible;
                        _PrincipalsTabs.Visibility = Visibility.Visible;
                        // The full view starts with the properties panel hidden.
                        ShowPropertiesTabs(false);
                        // Changing SelectedIndex fires PrincipalsTabs_SelectionChanged, which
                        // picks the grid. When it is already 0, no event fires, so the grid is set
                        // directly.
                        if (_PrincipalsTabs.SelectedIndex != 0)
                            _PrincipalsTabs.SelectedIndex = 0;
                        else
                            _selectedGrid = _UsersGrid;
                        // The gate reopens only after the page is set up, so a reload requested
                        // meanwhile is dropped, not queued.
                        _opInProgress = 0;
                    });
                };

                // The reply arrives in niauthsvc_GetAuthDBCompleted, which calls _opsCallback.
                _niauthsvc.GetAuthDBAsync();
            }
            else if (NIAuthenticator.Instance.LoggedIn)
            {
                _opsCallback = () =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // The request failed and added no user: there is nothing to show, and the
                        // gate is reopened for a later reload.
                        if (!_users.ContainsKey(NIAuthenticator.Instance.Username))
                        {
                            _opInProgress = 0;
                            return;
                        }
                        _AddUserBtn.IsEnabled = false;
                        _AddPermissionBtn.IsEnabled = false;
                        _RemoveBtn.IsEnabled = false;
                        _UploadChangesBtn.IsEnabled = true;
                        _AltText.Visibility = Visibility.Collapsed;
                        _MainGrid.Visibility = Visibility.Visible;
                        // Only the own-account properties tab is shown; the principal grids stay
                        // hidden.
                        _PrincipalsTabs.Visibility = Visibility.Collapsed;

                        ShowPropertiesTabs(true);
                        _PropertiesTabs.Margin = new Thickness(0);

                        // Flags Save | Reset (2 | 1 = 3) and canClose false give this tab no close
                        // button or Cancel. It subscribes OnSave but not OnClosed.
                        PropertiesTabItem p = new PropertiesTabItem(NIAuthenticator.Instance.Username,
                            _PropertiesTabs, new UserProperties(), true, false, ((int)(PropertiesTabItem.Buttons.Save |
                                                                                      PropertiesTabItem.Buttons.Reset)));
                        p.PropertiesControl.OnError += PropertiesFrame_OnError;
                        p.PropertiesControl.ErrorResolved += PropertiesFrame_ErrorResolved;
                        // Init receives this page as the IAuthDB view of the loaded data.
                        p.PropertiesControl.Init(_users[NIAuthenticator.Instance.Username].User, this, false, HasSetDBPerm);
                        p.OnSave += new PropertiesTabItem.OnSaveEventHandler(OnPropertiesTabSave);
                        _opInProgress = 0;
                    });
                };

                // The reply goes to niauthsvc_GetUserCompleted, which adds the user to the emptied
                // _users and runs this callback.
                _niauthsvc.GetUserAsync(NIAuthenticator.Instance.Username);
            }
            else
            {
                _MainGrid.Visibility = Visibility.Collapsed;
                _AltText.Visibility = Visibility.Visible;
                // No request is made, so the gate reopens at once.
                _opInProgress = 0;
            }
        }

        /// <summary>
        /// Finds, by bisection, the lowest value missing strictly between ids[first] and ids[last]
        /// in a sorted list of distinct values. Returns Constants.INVALID_ID when that span has no
        /// gap.
        /// </summary>
        private UInt16 FindFirstAvailableIDHelper(int first, int last, List<UInt16> ids)
        {
            if (first > last)
                return Constants.INVALID_ID;

            int c = last - first + 1;
            // A span of c sorted distinct values with no gap covers exactly c consecutive numbers;
            // for 3, 4, 5 the width is 3, which equals c. A single entry also counts as having no
            // gap.
            if (ids[last] - ids[first] + 1 == c)
            {
                return Constants.INVALID_ID;
            }
            else if (c == 2)
            {
                // Two entries that are not consecutive have their gap right after the first; for
                // example, 3 and 6 give 4.
                return (UInt16)(ids[first] + 1);
            }

            // The left half includes mid and the right half starts at mid+1. Trace for 0, 1, 2, 4,
            // 5: c=5, mid=2, the left half 0..2 has no gap, then ids[2]+1=3 is below 4, so the
            // result is 3.
            int mid = first + (c / 2);
            UInt16 ret = FindFirstAvailableIDHelper(first, mid, ids);
            if (ret == Constants.INVALID_ID)
            {
                // Neither half sees the gap between mid and mid+1, so it is checked directly.
                if (ids[mid] + 1 < ids[mid + 1])
                {
                    ret = (UInt16)(ids[mid] + 1);
                }
                else
                {
                    // The right half is searched only when the left half and the boundary have no
                    // gap, so the lowest gap wins.
                    ret = FindFirstAvailableIDHelper(mid + 1, last, ids);
                }
            }
            return ret;
        }

        /// <summary>
        /// Picks an ID for a new user or permission from the sorted list of used IDs. It returns 0
        /// for an empty list, otherwise the lowest gap, otherwise one below the smallest ID,
        /// otherwise one above the largest.
        /// </summary>
        private UInt16 FindFirstAvailableID(List<UInt16> ids)
        {
            if (ids.Count == 0)
            {
                return 0;
            }

            UInt16 ret = FindFirstAvailableIDHelper(0, ids.Count - 1, ids);
            
            if (ret == Constants.INVALID_ID)
            {
                // Stepping outside the range happens only with fewer than UInt16.MaxValue IDs in
                // use; otherwise the helper's INVALID_ID is returned.
                if (ids.Count < UInt16.MaxValue)
                {
                    // Examples: 3, 4, 5 gives 2 (not 0), and 0, 1, 2 gives 3.
                    return (UInt16)(ids[0] > 0 ? ids[0] - 1 : ids[ids.Count - 1] + 1);
                }
            }

            return ret;
        }

        /// <summary>
        /// Re-initializes the selected properties tab from the dictionaries. The lookup is chosen
        /// by the control type and keyed by the tab title.
        /// </summary>
        private void UpdatePropertiesFrame()
        {
            if (_PropertiesTabs.Visibility == Visibility.Visible)
            {
                PropertiesTabItem pt = _PropertiesTabs.SelectedItem as PropertiesTabItem;
                IPropertiesControlBase c = pt.PropertiesControl;
                if (c is UserProperties)
                {
                    c.Init(_users[pt.Title].User, this, false, HasSetDBPerm);
                }
                else if (c is GroupProperties)
                {
                    c.Init(_groups[pt.Title], this, false, HasSetDBPerm);
                }
                else if (c is PermissionProperties)
                {
                    c.Init(_permissions[pt.Title], this, false, HasSetDBPerm);
                }
            }
        }
        #endregion // Utility functions

        #region UI Events

        /// <summary>
        /// Without setdb the Remove button stays in the disabled state PerformAsyncOps gave it.
        /// </summary>
        private void PrincipalsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Read only permission? Don't enable/disable buttons, they are all
            // disabled already.
            if (!HasSetDBPerm)
                return;
            SetRemoveButtonState(sender as DataGrid);
        }

        /// <summary>
        /// Uploads the edits. If a logout will follow, the user can cancel here before anything is
        /// sent.
        /// </summary>
        private void UploadChangesBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_logoutRequired)
            {
                if (MessageBox.Show(StringLibrary.LogoutRequiredWarning,
                    StringLibrary.WarningStr, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // Without both getdb and setdb, upload only the logged-in user.
            if (HasGetDBPerm && HasSetDBPerm)
            {
                // Sends the current contents of all three dictionaries; the reply arrives in
                // niauthsvc_SetAuthDBCompleted.
                _niauthsvc.SetAuthDBAsync(new UserCollection() {
                    User = (from u in _users.Values select u.User).ToArray()
                }, new GroupCollection() {
                    Group=_groups.Values.ToArray()
                }, new PermissionCollection() {
                    Permission = _permissions.Values.ToArray()
                });
                _waitDlg.Title = StringLibrary.UploadingDatabaseStr;
            }
            else
            {
                // Only the signed-in user's record is sent, so it must be in _users, which the
                // own-account load provides. The reply arrives in niauthsvc_SetUserCompleted.
                User u = _users[NIAuthenticator.Instance.Username].User;
                _niauthsvc.SetUserAsync(u);
                _waitDlg.Title = String.Format(StringLibrary.UploadingUserStr, u.Name);
            }
            // Whichever completion handler runs closes the dialog.
            _waitDlg.Show();
        }
        #endregion // UI Events

        #region IAuthDB Members

        /// <summary>
        /// Generates the next unused name from a {0} format. The counter is pre-incremented, kept
        /// through ref, and the loop goes on while the name is taken. Example: with the counter at
        /// 0 and "newuser1" taken, the result is "newuser2" and the counter stays at 2. Taken-ness
        /// follows the dictionary's case-insensitive comparer.
        /// </summary>
        private string FindNewName<T>(string prefix, ref int number, IDictionary<string, T> collection)
        {
            string userName = String.Format(prefix, ++number);
            while (collection.ContainsKey(userName))
            {
                userName = String.Format(prefix, ++number);
            }
            return userName;
        }

        /// <summary>
        /// Creates a permission with a generated name and the first free ID, grants it to the admin
        /// user and the administrators group, and opens it in a new properties tab.
        /// </summary>
        private void AddPermissionBtn_Click(object sender, RoutedEventArgs e)
        {
            Permission p = new Permission { Name = FindNewName(_NEW_PERMISSION_STR,
                ref _newPermissionNumber, _permissions), ID = FindFirstAvailableID(_permissionIDs) };

            _permissions[p.Name] = p;
            _permissionsGridItems.Add(p);
            _permissionIDs.Add(p.ID);
            _permissionIDs.Sort();
            // Both built-in entries must exist; the indexers throw otherwise.
            _users[Constants.ADMIN_NAME].User.Permissions.Permission.Add(p.Name);
            _groups[Constants.ADMINISTRATORS_NAME].Permissions.Permission.Add(p.Name);
            ShowProperties(p, true);
            // Index 2 is the Permissions tab, and the new row is last in the collection.
            _PrincipalsTabs.SelectedIndex = 2;
            _PermissionsGrid.SelectedIndex = _permissionsGridItems.Count - 1;
        }


        /// <summary>
        /// IAuthDB view handed to properties controls through Init; users are unwrapped from their
        /// _User records.
        /// </summary>
        IEnumerable<User> IAuthDB.Users
        {
            get { return (from u in _users.Values select u.User); }
        }

        IEnumerable<Group> IAuthDB.Groups
        {
            get { return _groups.Values; }
        }

        IEnumerable<Permission> IAuthDB.Permissions
        {
            get { return _permissions.Values; }
        }

        /// <summary>
        /// Ignores case because the dictionaries were built with InvariantCultureIgnoreCase.
        /// </summary>
        bool IAuthDB.ContainsUser(string username)
        {
            return _users.ContainsKey(username);
        }

        bool IAuthDB.ContainsPermission(string perm)
        {
            return _permissions.ContainsKey(perm);
        }

        bool IAuthDB.ContainsGroup(string groupname)
        {
            return _groups.ContainsKey(groupname);
        }
        #endregion // IAuthDB


        #region Remove Principal UI Functions

        private void RemoveBtn_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedItems();
        }
        
        /// <summary>
        /// Removes a user from every local reference: ID list, dictionary, each group's member
        /// list, grid row and open tab. Its direct permissions go away with the record.
        /// </summary>
        private void RemoveUser(User u)
        {
            _userIDs.Remove(u.ID);
            _users.Remove(u.Name);
            foreach (var g in _groups.Values)
            {
                // Users are removed regardless of whether they actually exist.
                g.Users.User.Remove(u.Name);
            }
            _usersGridItems.Remove(u);
            CloseTab(u);
        }

        /// <summary>
        /// Removes a permission and every reference to it in users and groups, then its grid row
        /// and tab; its ID becomes free for FindFirstAvailableID.
        /// </summary>
        private void RemovePermission(Permission p)
        {
            _permissionIDs.Remove(p.ID);
            _permissions.Remove(p.Name);
            foreach (var u in _users.Values)
            {
                u.User.Permissions.Permission.Remove(p.Name);
            }
            foreach (var g in _groups.Values)
            {
                g.Permissions.Permission.Remove(p.Name);
            }
            _permissionsGridItems.Remove(p);
            CloseTab(p);
        }

        /// <summary>
        /// Closes with no save prompt, so edits in that tab are dropped.
        /// </summary>
        private void CloseTab(Principal p)
        {
            PropertiesTabItem pti = FindTab(p);
            if (pti != null)
                pti.Close(false);
        }

        /// <summary>
        /// Removes the selected principals of the current tab. Selected groups are skipped.
        /// </summary>
        private void DeleteSelectedItems()
        {
            var principals = new Principal[0];
            if (_selectedGrid != null)
            {
                // The selection is copied first because removals drop rows from the bound
                // collection, which would change SelectedItems during the loop.
                principals = new Principal[_selectedGrid.SelectedItems.Count];
                int ii = 0;
                foreach (object o in _selectedGrid.SelectedItems)
                {
                    // Items that are not a Principal become null and match neither type below.
                    principals[ii++] = o as Principal;
                }
            }

            foreach (var principal in principals)
            {
                if (principal is Permission)
                    RemovePermission(principal as Permission);
                else if (principal is User)
                    RemoveUser(principal as User);
                // Remove groups is NOT allowed
            }
        }

        #endregion

        #region Add Principal UI Event handlers

        /// <summary>
        /// Delete aborts entirely without setdb, or if any selected item is built in or the signed-in
        /// user, the same rules as the Remove button. Enter opens a properties tab for each
        /// selected item.
        /// </summary>
        private void Grid_KeyUp(object sender, KeyEventArgs e)
        {
            // Nothing is removed without setdb.
            if (e.Key == Key.Delete && HasSetDBPerm &&
                _selectedGrid.SelectedItems.Count > 0)
            {
                foreach (Principal p in _selectedGrid.SelectedItems)
                {
                    // Can't remove built-ins or the signed-in user
                    if (p.BuiltIn || (p is User &&
                        p.Name.Equals(NIAuthenticator.Instance.Username, StringComparison.InvariantCultureIgnoreCase)))
                        return; 
                }
                DeleteSelectedItems();
            }
            else if (e.Key == Key.Enter)
            {
                // Opens or focuses one tab per selected item; each ShowProperties selects its tab,
                // so the last one stays selected.
                foreach (Principal p in _selectedGrid.SelectedItems)
                {
                    ShowProperties(p, false);
                }
            }
        }
        #endregion

        #region User-related functions

        private User NewUser()
        {
            // Builds a new user that is not built in, with the next generated name, the first free
            // ID and an empty password. LastChanged is whole seconds since 1970 UTC, truncated
            // through UInt32 before it is widened to Int64.
            User u = new User
            {
                BuiltIn = false,
                ID = FindFirstAvailableID(_userIDs),
                PasswordHash = "",
                Permissions = new PermissionStringSequence(),
                Comments = "",
                LastChanged = (Int64)(UInt32)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds,
                Name = FindNewName(_NEW_USER_STR, ref _newUserNumber, _users)
            };
            // The hash is computed after the initializer because it needs the generated name; it
            // replaces the empty value set above.
            u.PasswordHash = NIAuthenticator.GetPasswordHash(u.Name, "");

            AddUser(u);
            return u;
        }

        /// <summary>
        /// Registers a user in the dictionary, the grid and the sorted ID list, and adds it to the
        /// everyone group, which must exist.
        /// </summary>
        private void AddUser(User u)
        {
            // Add the user to the everyone group. We don't add user to any other
            // group or automatically grant permissions.
            _groups[Constants.EVERYONE_NAME].Users.User.Add(u.Name);
            _users[u.Name] = new _User() { User = u };
            _usersGridItems.Add(u);
            _userIDs.Add(u.ID);
            // The re-sort keeps the order FindFirstAvailableID needs.
            _userIDs.Sort();
        }

        private void AddUserBtn_Click(object sender, RoutedEventArgs e)
        {
            User u = NewUser();
            ShowProperties(u, true);
            // Index 0 is the Users tab, and the new row is last.
            _PrincipalsTabs.SelectedIndex = 0;
            _UsersGrid.SelectedIndex = _usersGridItems.Count - 1;
        }
        #endregion // user-related functions

        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Maps the tab index to a grid: 0 users, 1 groups, 2 permissions; any other index leaves
        /// no grid.
        /// </summary>
        private void PrincipalsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch ((sender as TabControl).SelectedIndex)
            {
                case 0:
                    _selectedGrid = _UsersGrid;
                    break;
                case 1:
                    _selectedGrid = _GroupsGrid;
                    break;
                case 2:
                    _selectedGrid = _PermissionsGrid;
                    break;
                default:
                    _selectedGrid = null;
                    break;
            }

            if (_selectedGrid != null && _selectedGrid.SelectedIndex == -1)
            {
                // Selecting the first row gives Remove and the keyboard actions a target.
                _selectedGrid.SelectedIndex = 0;
            }
            SetRemoveButtonState(_selectedGrid);
        }

        /// <summary>
        /// Finds the open tab for a principal by title and control type, so a user and a group with
        /// the same name get separate tabs. The title match is case-sensitive, unlike the
        /// dictionaries.
        /// </summary>
        private PropertiesTabItem FindTab(Principal p)
        {
            for (int ii = 0; ii < _PropertiesTabs.Items.Count; ii++)
            {
                PropertiesTabItem pti = _PropertiesTabs.Items[ii] as PropertiesTabItem;
                if (pti.Title.Equals(p.Name))
                {
                    if (p is User && pti.PropertiesControl is UserProperties)
                        return pti;
                    else if (p is Group && pti.PropertiesControl is GroupProperties)
                        return pti;
                    else if (p is Permission && pti.PropertiesControl is PermissionProperties)
                        return pti;
                }
            }
            return null;
        }

        private void OnPropertiesTabClosed(object sender, bool saveChanges)
        {
            // saveChanges is true only after the user confirmed the prompt in Close.
            if (saveChanges)
            {
                SaveProperties(sender as PropertiesTabItem);
            }
            
            if (_PropertiesTabs.Items.Count == 0)
            {
                // With the last tab gone, the two-column layout is removed.
                ShowPropertiesTabs(false);
            }
        }

        /// <summary>
        /// Returns a user's effective permissions: direct ones plus those of each group that lists
        /// the user or has Constants.EVERYONE_ID, without duplicates. Returns null if the user or
        /// any referenced permission name is missing.
        /// </summary>
        private Permission[] GetUserAggregatePermissions(string username)
        {
            try
            {
                var u = _users[username].User;
                List<Permission> agg = new List<Permission>();
                agg.AddRange(u.Permissions.Permission.Select((p) => _permissions[p]));
                foreach (var g in _groups.Values)
                {
                    if (g.Users.User.Contains(username) || g.ID == Constants.EVERYONE_ID)
                    {
                        agg.AddRange(g.Permissions.Permission.Select((p) => _permissions[p]));
                    }
                }
                // Each name resolves through _permissions to one object, so duplicates share a
                // hash code and Distinct merges them.
                return agg.Distinct(new _PermissionComparer()).ToArray();
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Compares without regard to order: the lengths must match and every element of array1
        /// must be in array2. For example, {a, b} equals {b, a}, and with repeats {a, a} also
        /// equals {a, b}.
        /// </summary>
        private bool EqualArrays<T>(T[] array1, T[] array2, IEqualityComparer<T> comparer)
        {
            if (array1.Length != array2.Length)
                return false;

            foreach (var p in array1)
            {
                if (!array2.Contains(p, comparer))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Applies a properties tab's edits to the dictionaries and returns the saved principal, or
        /// null for an unknown control type. Each branch takes the signed-in user's effective
        /// permissions before the change and sets _logoutRequired if they differ afterwards.
        /// </summary>
        private Principal SaveProperties(PropertiesTabItem t)
        {
            if (t.PropertiesControl is UserProperties)
            {
                var frame = t.PropertiesControl as UserProperties;
                _User u = null;
                
                try
                {
                    // Looked up by the edited name; a miss means the name changed in more than
                    // letter case.
                    u = _users[frame.User.Name];
                }
                catch (KeyNotFoundException) { }

                // Does the user exist? Usually, this is not the case because we don't
                // do a GetUser followed by the SetUser.
                var doesNotExist = (u == null);

                // If a user is being renamed, take care to properly 
                // key off the new name.
                if (u == null || !(frame.OriginalUser.Name.Equals(frame.User.Name)))
                {
                    // Update the group memberships to the new name.
                    foreach (var g in _groups.Values)
                    {
                        // Only groups that listed the old name get the new one; Remove returns
                        // false for the others.
                        if (g.Users.User.Remove(frame.OriginalUser.Name))
                            g.Users.User.Add(frame.User.Name);
                    }

                    // On a rename the record is found under the old name.
                    if (doesNotExist)
                        u = _users[frame.OriginalUser.Name];
                    // The entry is rekeyed so the key follows User.Name. A change of letter case
                    // only, such as "bob" to "Bob", also reaches this point, since the name
                    // comparison above is case-sensitive.
                    _users.Remove(frame.OriginalUser.Name);
                    u.User.Name = frame.User.Name;
                    _users[u.User.Name] = u;
                }

                var isLoggedIn = u.User.Name.Equals(NIAuthenticator.Instance.Username, StringComparison.InvariantCultureIgnoreCase);
                // Permissions before the change, taken only for the signed-in user.
                var oldPerms = isLoggedIn ? GetUserAggregatePermissions(u.User.Name) : null;

                // A rename also enters this branch; the hash is recomputed from the current name
                // and frame.NewPassword.
                if (doesNotExist || frame.NewPassword.Length > 0)
                {
                    int iterationCount = 0;
                    byte[] userGeneratedSalt;
                    byte[] serverGeneratedSalt;

                    // The existing user salt and iteration count are reused, so only the name and
                    // password change the hash.
                    NIAuthenticator.ParsePasswordHash(u.User.PasswordHash,
                            out userGeneratedSalt, out iterationCount, out serverGeneratedSalt);

                    // If the new hash does not equal to the previous one, reset lastChanged,
                    // serverGeneratedSalt and passwordHash.
                    string newHash = NIAuthenticator.GetPasswordHash(u.User.Name, frame.NewPassword,
                                userGeneratedSalt, iterationCount);
                    // Equal hashes mean nothing changed, and no flags are set.
                    if (!newHash.Equals(u.User.PasswordHash))
                    {
                        u.PasswordChanged = true;
                        u.User.PasswordHash = newHash;
                        // The keys are kept for the root-password post after a database upload.
                        _passwordKeys = EncryptPassword.Encrypt(frame.NewPassword);
                        
                        if (isLoggedIn)
                        {
                            // Both flags are set: logout after the upload, and the root-password
                            // post if this is the admin account.
                            _logoutRequired = true;
                            _loggedInUserPasswdChanged = true;
                        }
                    }
                }

                u.User.Comments = frame.User.Comments;
                foreach (var g in frame.AddedGroups)
                {
                    _groups[g].Users.User.Add(u.User.Name);
                }
                foreach (var g in frame.RemovedGroups)
                {
                    _groups[g].Users.User.Remove(u.User.Name);
                }
                // Added names are appended as given, and each removed name takes out one matching
                // entry.
                u.User.Permissions.Permission.AddRange(frame.AddedPerms);
                foreach (var p in frame.RemovedPerms)
                {
                    u.User.Permissions.Permission.Remove(p);
                }

                // Logout is required only if this user's password changed (unlikely since
                // we would not be saving properties in that case). Or if the new permissions
                // granted to the group actually changed this user's aggregate permissions.
                if (isLoggedIn && oldPerms != null && !_logoutRequired)
                {
                    // A change in effective permissions from group or direct edits also forces a
                    // logout.
                    _logoutRequired = !EqualArrays(GetUserAggregatePermissions(u.User.Name), oldPerms,
                        new _PermissionComparer());
                }
                
                return u.User;
            }
            else if (t.PropertiesControl is GroupProperties)
            {
                var frame = t.PropertiesControl as GroupProperties;
                // Looked up by the original name; the group branch never renames.
                var g = _groups[frame.OriginalGroup.Name];
                // The earlier permissions are taken only when the signed-in user belonged to the
                // group before the edit.
                var wasMember = g.IsGroupMember(NIAuthenticator.Instance.Username);
                var oldPerms = wasMember ? GetUserAggregatePermissions(NIAuthenticator.Instance.Username) : null;

                g.Users.User.AddRange(frame.AddedUsers);
                foreach (var u in frame.RemovedUsers)
                {
                    g.Users.User.Remove(u);
                }
                g.Permissions.Permission.AddRange(frame.AddedPerms);
                foreach (var p in frame.RemovedPerms)
                {
                    g.Permissions.Permission.Remove(p);
                }

                // An earlier reason to log out is kept.
                if (!_logoutRequired && oldPerms != null)
                {
                    _logoutRequired = !EqualArrays(oldPerms, GetUserAggregatePermissions(NIAuthenticator.Instance.Username),
                        new _PermissionComparer());
                }
                return g;
            }
            else if (t.PropertiesControl is PermissionProperties)
            {
                var frame = t.PropertiesControl as PermissionProperties;
                Permission p = null;
                try
                {
                    // A miss means the permission was renamed.
                    p = _permissions[frame.Perm.Name];
                }
                catch (KeyNotFoundException) { }

                bool wasMember = false;
                // On a rename, the old name is swapped for the new one in every group and user
                // list, then the entry is rekeyed. The != comparison is case-sensitive, so a
                // case-only change also rekeys.
                if (p == null || frame.OriginalPerm.Name != frame.Perm.Name)
                {
                    // Find all the groups that originally contained the current permission
                    // and update it.
                    foreach(var g in _groups.Values)
                    {
                        if (g.Permissions.Permission.Remove(frame.OriginalPerm.Name))
                            g.Permissions.Permission.Add(frame.Perm.Name);
                    }

                    // Find all the users that directly have this permission associated
                    // and update it.
                    foreach(var u in _users.Values)
                    {
                        if (u.User.Permissions.Permission.Remove(frame.OriginalPerm.Name))
                            u.User.Permissions.Permission.Add(frame.Perm.Name);
                    }

                    if (p == null)
                        p = _permissions[frame.OriginalPerm.Name];

                    _permissions.Remove(frame.OriginalPerm.Name);
                    p.Name = frame.Perm.Name;
                    _permissions[p.Name] = p;
                }

                // Records whether the signed-in user had this permission after the rename but
                // before the membership edits.
                wasMember = GetUserAggregatePermissions(NIAuthenticator.Instance.Username).Contains(p, new _PermissionComparer());

                foreach (var g in frame.AddedGroups)
                {
                    _groups[g].Permissions.Permission.Add(p.Name);
                }
                foreach (var g in frame.RemovedGroups)
                {
                    _groups[g].Permissions.Permission.Remove(p.Name);
                }
                foreach (var u in frame.AddedUsers)
                {
                    _users[u].User.Permissions.Permission.Add(p.Name);
                }
                foreach (var u in frame.RemovedUsers)
                {
                    _users[u].User.Permissions.Permission.Remove(p.Name);
                }
                // BuiltIn is taken from the edited copy.
                p.BuiltIn = frame.Perm.BuiltIn;

                // dangerous if we deselect one built-in and select the other as the
                // controls are still non-modal while a properties tab is open.
                if (_PermissionsGrid.SelectedItems.Count > 0)
                {
                    // Remove is enabled only if no selected permission is built in; the index
                    // reaching Count means none was found.
                    int ii = 0;
                    for (; ii < _PermissionsGrid.SelectedItems.Count; ii++)
                    {
                        if ((_PermissionsGrid.SelectedItems[ii] as Principal).BuiltIn)
                        {
                            _RemoveBtn.IsEnabled = false;
                            break;
                        }
                    }
                    if (ii == _PermissionsGrid.SelectedItems.Count)
                        _RemoveBtn.IsEnabled = true;
                }

                // the following assumes permission properties cannot grant authenticate service permission
                _logoutRequired |= (wasMember != GetUserAggregatePermissions(NIAuthenticator.Instance.Username).Contains(p,
                            new _PermissionComparer()));

                return p;
            }
            return null;
        }

        private bool HasGetDBPerm
        {
            // True when bit 1 is set; mask 3 makes both properties true, and mask 2 makes only
            // HasSetDBPerm true.
            get { return !((_effectivePermissions & ((int)Permissions.kGetDB)) == 0); }
        }

        private bool HasSetDBPerm
        {
            get { return !((_effectivePermissions & ((int)Permissions.kSetDB)) == 0); }
        }

        /// <summary>
        /// Returns the principal's existing tab or builds one; a new tab first shows the panel if
        /// no tabs were open.
        /// </summary>
        private PropertiesTabItem AddOrFindTab(Principal p, bool isEnabled, bool isNew)
        {
            PropertiesTabItem t = FindTab(p);

            if (t == null)
            {
                if (_PropertiesTabs.Items.Count == 0)
                    ShowPropertiesTabs(true);
                IPropertiesControlBase props = null;
                if (p is User)
                    props = new UserProperties();
                else if (p is Group)
                    props = new GroupProperties();
                else if (p is Permission)
                    props = new PermissionProperties();

                // The constructor adds the tab to _PropertiesTabs with Save, Reset and Cancel
                // (flags 7) and a close button.
                t = new PropertiesTabItem(p.Name, _PropertiesTabs, props,
                    isEnabled, true, ((int)(PropertiesTabItem.Buttons.Save |
                                            PropertiesTabItem.Buttons.Reset |
                                            PropertiesTabItem.Buttons.Cancel)));
                // Page-level handlers are added on top of the tab's own, so an error also locks
                // the page controls.
                props.OnError += PropertiesFrame_OnError;
                props.ErrorResolved += PropertiesFrame_ErrorResolved;

                // Init runs after the subscriptions, so errors it reports reach the handlers.
                t.PropertiesControl.Init(p, this, isNew, HasSetDBPerm);
                t.OnClosed += new PropertiesTabItem.OnClosedEventHandler(OnPropertiesTabClosed);
                t.OnSave += new PropertiesTabItem.OnSaveEventHandler(OnPropertiesTabSave);
            }
            return t;
        }

        private void OnPropertiesTabSave(object sender)
        {
            var tab = sender as PropertiesTabItem;
            // Saves, then re-initializes the tab from the principal SaveProperties returned.
            tab.PropertiesControl.Init(SaveProperties(tab), this, false, HasSetDBPerm);
        }

        /// <summary>
        /// Opens or focuses the principal's tab. Its editors are enabled with setdb, or when it is
        /// the logged-in account's own entry.
        /// </summary>
        private void ShowProperties(Principal p, bool isNew)
        {
            // Unless from the "new user" context menu, the tab should be enabled only
            // if the currently logged-in user is looking at his/her own properties.
            var t = AddOrFindTab(p, HasSetDBPerm || (p.Name.Equals(
                NIAuthenticator.Instance.Username, StringComparison.InvariantCultureIgnoreCase) &&
                NIAuthenticator.Instance.LoggedIn), isNew);
            _PropertiesTabs.SelectedItem = t;
        }

        #region Grids double click event handlers

        private void UsersGrid_MouseLeftDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ShowProperties(_UsersGrid.SelectedItem as User, false);
        }

        private void GroupsGrid_MouseLeftDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ShowProperties(_GroupsGrid.SelectedItem as Group, false);
        }

        private void PrincipalsGrid_MouseLeftDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the selected row of the Permissions grid.
            ShowProperties(_PermissionsGrid.SelectedItem as Permission, false);
        }
        #endregion // Double click event handlers

        /// <summary>
        /// TabItem that wraps a properties control. The header holds an icon, the title and an
        /// optional close button; the body holds a button bar, a status box and the control. It
        /// tracks its own index in the TabControl.
        /// </summary>
        class PropertiesTabItem : TabItem
        {
            TabControl _tabs;
            /// <summary>
            /// Position in _tabs, kept current by Close when earlier tabs are removed.
            /// </summary>
            int _idx;
            TextBox _status;

            Button _closeBtn;
            Button _saveBtn;
            Button _resetBtn;
            Button _cancelBtn;

            /// <summary>
            /// Flags combined into the buttons argument; Save | Reset | Cancel is 7.
            /// </summary>
            public enum Buttons {Reset=0x1, Save = 0x2, Cancel = 0x4};

            public PropertiesTabItem(string title, TabControl tabs, IPropertiesControlBase props,
                bool isEnabled, bool canClose, int buttons)
            {
                _status = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch,
                    Visibility = Visibility.Collapsed, IsReadOnly = true,
                    Margin = new Thickness(0.0) };
                // Header close button, added and wired only when canClose is true.
                _closeBtn = new Button() { Content = new TextBlock() { Text = "r", 
                    Margin = new Thickness(0.0), TextAlignment = TextAlignment.Left,
                    FontFamily = new FontFamily("Webdings")}, VerticalAlignment=VerticalAlignment.Center,
                    HorizontalAlignment=HorizontalAlignment.Right };

                _tabs = tabs;

                // The Header of the tab item is a StackPanel that has the title,
                // an optional image followed by the close button. Default
                // header is blank text.
                StackPanel sp = new StackPanel();
                sp.Orientation = Orientation.Horizontal;
                Image img = null;
                
                // The icon is chosen by the control type; other types get none.
                if (props is UserProperties)
                {
                    img = new Image() { Source = new BitmapImage(new Uri("Images/user.png", UriKind.Relative)),
                        Margin=new Thickness(0.0,0.0,5.0,0.0), VerticalAlignment=VerticalAlignment.Center };
                }
                else if (props is GroupProperties)
                {
                    img = new Image() { Source = new BitmapImage(new Uri("Images/group2.png", UriKind.Relative)),
                        Margin=new Thickness(0.0,0.0,5.0,0.0), VerticalAlignment=VerticalAlignment.Center };
                }
                else if (props is PermissionProperties)
                {
                    img = new Image() { Source = new BitmapImage(new Uri("Images/permission.png", UriKind.Relative)),
                        Margin=new Thickness(0.0,0.0,5.0,0.0), VerticalAlignment=VerticalAlignment.Center };
                }
                if (img != null)
                    sp.Children.Add(img);
                sp.Children.Add(new TextBlock() { Text = title, TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0.0,0.0,5.0,0.0), VerticalAlignment=VerticalAlignment.Center,
                        HorizontalAlignment=HorizontalAlignment.Stretch});

                if (canClose)
                {
                    // add some space between the title and the close button.
                    sp.Children.Add(new Rectangle() {Width=5.0});
                    sp.Children.Add(_closeBtn);
                    _closeBtn.Click += new RoutedEventHandler(closeBtn_Click);
                }
                Header = sp;

                StackPanel g = new StackPanel();
                g.Orientation = Orientation.Vertical;

                #region buttons

                // One-row grid: a column is added for each button shown, then a star column for
                // the status box.
                Grid bg = new Grid { HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0.0, 0.0, 0.0, 5.0), ColumnDefinitions = { }, RowDefinitions = 
                    { new RowDefinition { Height = new GridLength(1.0, GridUnitType.Auto) } }
                };

                // A disabled tab gets no Save, Reset or Cancel, only the status box. Columns are
                // created in the fixed order Save, Reset, Cancel, whatever the flag values.
                if (isEnabled)
                {
                    if ((buttons & ((int)Buttons.Save)) != 0)
                    {
                        _saveBtn = new Button { Content = StringLibrary.SaveStr,
                            Margin = new Thickness(0.0, 0.0, 5.0, 0.0)};
                        _saveBtn.Click += new RoutedEventHandler(SaveBtn_Click);
                        bg.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(1.0, GridUnitType.Auto)
                        });
                        // Each button takes the column just added.
                        Grid.SetColumn(_saveBtn, bg.ColumnDefinitions.Count - 1);
                        Grid.SetRow(_saveBtn, 0);
                        bg.Children.Add(_saveBtn);
                    }
                    if ((buttons & ((int)Buttons.Reset)) != 0)
                    {
                        _resetBtn = new Button { Content = StringLibrary.ResetStr,
                            Margin = new Thickness(0.0, 0.0, 5.0, 0.0) };
                        _resetBtn.Click += new RoutedEventHandler(ResetBtn_Click);
                        bg.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(1.0, GridUnitType.Auto)
                        });
                        Grid.SetColumn(_resetBtn, bg.ColumnDefinitions.Count - 1);
                        Grid.SetRow(_resetBtn, 0);
                        bg.Children.Add(_resetBtn);
                    }
                    if ((buttons & ((int)Buttons.Cancel)) != 0)
                    {
                        _cancelBtn = new Button { Content = StringLibrary.CancelStr,
                            Margin = new Thickness(0.0, 0.0, 5.0, 0.0) };
                        _cancelBtn.Click += new RoutedEventHandler(CancelBtn_Click);
                        bg.ColumnDefinitions.Add(new ColumnDefinition()
                        {
                            Width = new GridLength(1.0, GridUnitType.Auto)
                        });
                        Grid.SetColumn(_cancelBtn, bg.ColumnDefinitions.Count - 1);
                        Grid.SetRow(_cancelBtn, 0);
                        bg.Children.Add(_cancelBtn);
                    }
                }
                // The status box fills the width left after the buttons.
                bg.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                Grid.SetColumn(_status, bg.ColumnDefinitions.Count - 1);
                Grid.SetRow(_status, 0);
                bg.Children.Add(_status);
                g.Children.Add(bg);
                #endregion
                
                // Move the common properties (username/groupname/comments)
                // into main Grid definition.
                (props as UserControl).HorizontalAlignment = HorizontalAlignment.Stretch;
                (props as UserControl).IsEnabled = isEnabled;
                // The control sits below the button bar, and the IsEnabled value above decides
                // whether it can be edited.
                g.Children.Add(props as UserControl);
                Content = g;
                PropertiesControl = props;
                // The tab is added to the TabControl here, so at creation _idx is the last
                // position.
                tabs.Items.Add(this);
                _idx = tabs.Items.Count-1;
                Title = title;
                // The tab's own handlers, in addition to any the owner attaches.
                props.OnError += new OnErrorEventHandler(PropertiesControl_OnError);
                props.ErrorResolved += new ErrorResolvedHandler(PropertiesControl_ErrorResolved);
            }

            void PropertiesControl_ErrorResolved(object sender, EventArgs args)
            {
                // Re-enables the buttons and other tabs that PropertiesControl_OnError disabled
                // and hides the status box; buttons that were never created are skipped.
                if (_closeBtn != null)
                    _closeBtn.IsEnabled = true;
                if (_cancelBtn != null)
                    _cancelBtn.IsEnabled = true;
                if (_resetBtn != null)
                    _resetBtn.IsEnabled = true;
                if (_saveBtn != null)
                    _saveBtn.IsEnabled = true;
                _status.Visibility = Visibility.Collapsed;
                foreach (TabItem t in _tabs.Items)
                {
                    if (t != this)
                    {
                        t.IsEnabled = true;
                    }
                }
            }

            void PropertiesControl_OnError(object sender, OnErrorEventArgs args)
            {
                // Locks this tab while its control reports an error: buttons off, a red status
                // message, and every other tab disabled so the user can't switch away.
                if (_closeBtn != null)
                    _closeBtn.IsEnabled = false;
                if (_cancelBtn != null)
                    _cancelBtn.IsEnabled = false;
                if (_resetBtn != null)
                    _resetBtn.IsEnabled = false;
                if (_saveBtn != null)
                    _saveBtn.IsEnabled = false;
                _status.Background = new SolidColorBrush { Color = Colors.Red };
                _status.Text = args.ErrorMsg;
                _status.Visibility = Visibility.Visible;
                foreach (TabItem t in _tabs.Items)
                {
                    if (t != this)
                    {
                        t.IsEnabled = false;
                    }
                }
            }

            void closeBtn_Click(object sender, RoutedEventArgs e)
            {
                Close(true);
            }

            public void Close(bool confirmChanges)
            {
                // Removes this tab and raises OnClosed. With confirmChanges and unsaved edits the
                // user is asked, and OK sets saveChanges; Cancel still closes the tab, without
                // saving.
                bool saveChanges = false;
                if (confirmChanges && PropertiesControl.PropertiesChanged)
                {
                    if (MessageBox.Show(StringLibrary.ApplyChangesStr, StringLibrary.ConfirmChangesStr,
                        MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        saveChanges = true;
                    }
                }

                // Later tabs move down one place, so their stored indexes drop by one. For
                // example, closing index 1 of 4 moves the tabs at 2 and 3 to 1 and 2.
                for (int ii = _idx+1; ii < _tabs.Items.Count; ii++)
                {
                    (_tabs.Items[ii] as PropertiesTabItem)._idx--;
                }
                _tabs.Items.RemoveAt(_idx);
                // Raised after the removal, so a handler sees the reduced tab count.
                if (OnClosed != null)
                    OnClosed(this, saveChanges);
            }

            public delegate void OnClosedEventHandler(object sender, bool saveChanges);
            public event OnClosedEventHandler OnClosed;

            public delegate void OnSaveEventHandler(object sender);
            public event OnSaveEventHandler OnSave;

            void ResetBtn_Click(object sender, RoutedEventArgs e)
            {
                PropertiesControl.Reset();
            }

            void CancelBtn_Click(object sender, RoutedEventArgs e)
            {
                // Cancel behaves like the close button, including the prompt.
                Close(true);
            }

            void SaveBtn_Click(object sender, RoutedEventArgs e)
            {
                // Save leaves the tab open, and the owner's handler does the rest.
                if (OnSave != null)
                    OnSave(this);
            }

            /// <summary>
            /// The principal name at creation; FindTab matches on it.
            /// </summary>
            public string Title { get; private set; }
            public IPropertiesControlBase PropertiesControl { get; private set; }
        }

        /// <summary>
        /// Local record that pairs a User with whether its password hash changed since the last
        /// refresh.
        /// </summary>
        private class _User
        {
            public User User;
            /// <summary>
            /// SaveProperties sets this, and a GetUser reply for the user clears it.
            /// </summary>
            public bool PasswordChanged = false;
        }

        /// <summary>
        /// Treats permissions as equal when their names match, ignoring case; used with Distinct,
        /// Contains and EqualArrays.
        /// </summary>
        private class _PermissionComparer : IEqualityComparer<Permission>
        {
            #region IEqualityComparer<Permission> Members

            public bool Equals(Permission x, Permission y)
            {
                return x.Name.Equals(y.Name, StringComparison.InvariantCultureIgnoreCase);
            }

            public int GetHashCode(Permission obj)
            {
                // The hash comes from the Permission object itself, not from the name.
                return obj.GetHashCode();
            }

            #endregion
        }

        /// <summary>
        /// Signature of _opsCallback, the action run when a load finishes.
        /// </summary>
        delegate void OpsCompletedCallback();
    }
}
