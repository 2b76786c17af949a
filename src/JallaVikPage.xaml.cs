/*
 * Edits an authentication database of users, groups and permissions. It shows a full editor, a
 * single-user form or an empty view, chosen from whether the logged-in user holds the GetDB and
 * SetDB permissions. Login, logout and permission-change events recompute those flags under a lock
 * shared with navigation, then either rebuild the view at once or set a flag so the next
 * OnNavigatedTo does it. The first navigation initializes AuthDB and subscribes to its completion
 * events. Saves, refreshes and single-user fetches run asynchronously behind a wait dialog, and
 * their completion handlers return to the dispatcher to close it and update state. A dirty flag
 * tracks unsaved edits, and a change to the logged-in user's password or permissions can force a
 * logout after a successful save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Collections.Specialized;
using System.ComponentModel;
using NationalInstruments.Security.Authentication.Client;
using JallaVik.Models;
using NationalInstruments.WIF.Utils;
using System.Windows.Navigation;

namespace JallaVik
{
    public partial class JallaVikPage : DynamicNavigation.DynamicPage, INotifyPropertyChanged
    {
        // Datastore
        private AuthDB _db;

        // Dirty Corner methods/properties
        private bool _Dirty
        {
            get { return _dirty; }
            // Every write also updates the bound CanSave, unsaved-changes banner and button
            // caption, so those three follow the dirty state; FullView and SingleUserView also
            // reset CanSave directly.
            set
            {
                _dirty = value;
                CanSave = _dirty;
                UnsavedChangesMessageVisibility = (_dirty) ? Visibility.Visible : Visibility.Collapsed;
                // When nothing is unsaved the same button just reloads from the server, so its
                // caption switches from revert to refresh.
                RevertCaption = (_dirty) ? StringLibrary.RevertStr : StringLibrary.RefreshStr;
            }
        }
        private bool _dirty = false;

        /// <summary>
        /// Raises PropertyChanged only when the value really differs, so repeated writes of the
        /// same text do not re-notify bindings; Props_OnError and Props_ErrorResolved are its
        /// writers.
        /// </summary>
        public string ErrorMessageText
        {
            get
            {
                return _errorMessageText;
            }
            set
            {
                if (_errorMessageText != value)
                {
                    _errorMessageText = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ErrorMessageText"));
                    }
                }
            }
        }
        private string _errorMessageText;
        /// <summary>
        /// Starts collapsed and is shown by Props_OnError, hidden again by Props_ErrorResolved.
        /// </summary>
        public Visibility ErrorMessageVisibility
        {
            get
            {
                return _errorMessageVisibility;
            }
            set
            {
                if (_errorMessageVisibility != value)
                {
                    _errorMessageVisibility = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ErrorMessageVisibility"));
                    }
                }
            }
        }
        private Visibility _errorMessageVisibility = Visibility.Collapsed;

        public Visibility UnsavedChangesMessageVisibility
        {
            get
            {
                return _unsavedChangesMessageVisibility;
            }
            set
            {
                if (_unsavedChangesMessageVisibility != value)
                {
                    _unsavedChangesMessageVisibility = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("UnsavedChangesMessageVisibility"));
                    }
                }
            }
        }
        /// <summary>
        /// Left at the enum default, Visible, until _Dirty is first assigned, which SetupFullView
        /// and the single-user reply both do.
        /// </summary>
        private Visibility _unsavedChangesMessageVisibility;

        /// <summary>
        /// True while there are unsaved edits; switching between full and single-user view sets it
        /// back to false because a freshly loaded view has nothing to save.
        /// </summary>
        public bool CanSave
        {
            get
            {
                return _canSave;
            }
            set
            {
                if (_canSave != value)
                {
                    _canSave = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("CanSave"));
                    }
                }
            }
        }
        private bool _canSave;

        public string RevertCaption
        {
            get
            {
                return _revertCaption;
            }
            set
            {
                if (_revertCaption != value)
                {
                    _revertCaption = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("RevertCaption"));
                    }
                }
            }
        }
        private string _revertCaption;

        // Variables
        // Set by UserProperties_PasswordChanged()
        private uint[] _passwordKeys = null;
        /// <summary>
        /// Users whose password was edited since the last save or revert, kept once per name
        /// ignoring case; after a save without logout each is fetched again so its LastChanged
        /// follows the server.
        /// </summary>
        private List<User> _passwordChangedUsers = new List<User>();

        // Set by InitPerms()
        private bool _HasGetDB = false;
        /// <summary>
        /// Backing fields of HasGetDB and HasSetDB; write them only through the properties so
        /// PropertyChanged is raised.
        /// </summary>
        private bool _HasSetDB = false;

        // Set by OnNavigatedTo() and OnNavigatedFrom()
        private bool _isCurrentPage = false;

        /// <summary>
        /// True only if the NIAuth library didn't give permissions for DB Get.
        /// Makes the webpage display only entries for the logged-in user.
        /// </summary>
        private bool _singleUserView = false;

        // Need to refresh the GUI by re-requesting getDB
        private bool _needUpdate = true;
        // SyncUpdate
        private object _syncUpdate = new object();

        // Reverting
        private bool _reverting = false;
        // Logout Required      
        private bool _logoutRequired = false;
        /// <summary>
        /// Set when the logged-in user's own password is edited; Save then warns about logout, and
        /// for the admin account DBSaveCompleted also posts the root password keys.
        /// </summary>
        private bool _loggedInUserPasswdChanged = false;

        // First View
        bool _firstView = true;

        // Wait Dialog
        WaitDialog _waitDlg = new WaitDialog();

        public JallaVikPage()
        {
            App.ServerIP = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.HostAndPort, UriFormat.UriEscaped);
            App.ServerIPNoPort = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Host, UriFormat.UriEscaped);

            InitializeComponent();
    
            // Permissions are read before subscribing, so the flags are valid even if no login or
            // permission event arrives later.
            InitPerms(NIAuthenticator.Instance.Permissions);

            NIAuthenticator.Instance.LoginCompleted += NIAuth_LoginCompleted;
            NIAuthenticator.Instance.LogoutCompleted += NIAuth_LogoutCompleted;
            NIAuthenticator.Instance.PermissionsChanged += NIAuth_PermissionsChanged;

            _db = new AuthDB();
        }

        /// <summary>
        /// Completion of a full save started by Save_Click. The event may be raised off the UI
        /// thread, so all work is queued to the dispatcher. On a non-OK status the page stays dirty
        /// so the user can retry. On success the page becomes clean and continues with
        /// LogoutOrUpdateUserInfo, first posting the root password keys when the logged-in admin
        /// changed their own password.
        /// </summary>
        private void DBSaveCompleted(object sender, SaveCompletedEventArgs args)
        {
            Dispatcher.BeginInvoke(() =>
            {
                _waitDlg.Close();

                if (args.Code != HttpStatusCode.OK)
                    MessageBox.Show(string.Format(StringLibrary.UploadingDatabaseError, args.Code.ToString()),
                        StringLibrary.ErrorStr, MessageBoxButton.OK);
                else
                {
                    _Dirty = false;
                    // _passwordKeys is filled by UserProperties_PasswordChanged when the edited
                    // user carries the admin ID; here the logged-in name must also equal the admin
                    // name, compared ignoring case.
                    if (_loggedInUserPasswdChanged
                        && NIAuthenticator.Instance.LoggedIn
                        && NIAuthenticator.Instance.Username.Equals(Constants.ADMIN_NAME, StringComparison.OrdinalIgnoreCase))
                    {
                        // The request goes to the authenticator's host, with only the path
                        // replaced, and is created through the authenticator so it carries its
                        // login.
                        UriBuilder builder = new UriBuilder(NIAuthenticator.Instance.Host);
                        builder.Path = "/rtexecsvc/RootPassword";

                        WebRequest req = NIAuthenticator.Instance.CreateWebRequest(builder.Uri);
                        req.Method = "POST";
                        req.ContentType = "application/x-www-form-urlencoded";
                        req.BeginGetRequestStream(ar =>
                        {
                            Stream reqStream = req.EndGetRequestStream(ar);
                            using (StreamWriter writer = new StreamWriter(reqStream))
                            {
                                // Keys are written as uppercase hex form fields, e.g. keys 255 and
                                // 4096 give "PasswordKey1=FF&PasswordKey2=1000"; disposing the
                                // writer closes the request stream before the response is
                                // requested below.
                                writer.Write(string.Format("PasswordKey1={0}&PasswordKey2={1}",
                                    _passwordKeys[0].ToString("X"),
                                    _passwordKeys[1].ToString("X")));
                            }

                            req.BeginGetResponse(ar2 =>
                            {
                                try
                                {
                                    req.EndGetResponse(ar2).Close();
                                }
                                catch (Exception) { } // RCOSALP-342: .NET throws a WebException whenever login is invalid. Eat it
                                // The response callback runs off the UI thread, so the follow-up
                                // is marshalled back; it runs whether the post succeeded or threw.
                                Dispatcher.BeginInvoke(delegate() { LogoutOrUpdateUserInfo(); });
                            }, null);
                        },
                        null);
                    }
                    else
                    {
                        LogoutOrUpdateUserInfo();
                    }
                }
            });
        }

        /// <summary>
        /// Completion of RefreshAsync from UpdateView or Revert_Click; on failure the previous
        /// bindings and dirty state are left untouched, on success the lists are rebuilt from the
        /// fresh data.
        /// </summary>
        private void DBRefreshCompleted(object sender, RefreshCompletedEventArgs args)
        {
            Dispatcher.BeginInvoke(() =>
            {
                _waitDlg.Close();

                if (args.Code != HttpStatusCode.OK)
                    MessageBox.Show(string.Format(StringLibrary.ErrorRetrievingDBStr, args.Code),
                        StringLibrary.ErrorStr, MessageBoxButton.OK);
                else
                {
                    // Runs on the dispatcher, so list bindings and selection are changed on the UI
                    // thread.
                    SetupFullView();
                }
            });
        }

        /// <summary>
        /// Rebinds the three lists to the current DB collections and selects the first tab and
        /// first user, so Users must hold at least one entry. A revert lands here too, and since
        /// the server copy replaced local edits, pending password and logout state is dropped.
        /// Clearing the dirty flag comes last so anything raised while rebinding and selecting does
        /// not leave the page marked dirty.
        /// </summary>
        private void SetupFullView()
        {
            if (_reverting)
            {
                _reverting = false;
                _loggedInUserPasswdChanged = _logoutRequired = false;
                _passwordChangedUsers.Clear();
            }

            // Bind properties
            _UsersList.ItemsSource = _db.DB.Users;
            _GroupsList.ItemsSource = _db.DB.Groups;
            _PermsList.ItemsSource = _db.DB.Permissions;

            // Listen for CollectionChanged events on the DB
            _db.DB.Users.CollectionChanged += DBCollectionChanged;
            _db.DB.Groups.CollectionChanged += DBCollectionChanged;
            _db.DB.Permissions.CollectionChanged += DBCollectionChanged;

            // Select the first tab
            _TabControl.SelectedIndex = 0;

            // Select the first user
            _UsersList.SelectedItem = _db.DB.Users[0];

            // A refresh just happened, so we're not dirty.
            _Dirty = false;
        }

        /// <summary>
        /// Adding, removing or resetting entries in any of the three collections marks unsaved
        /// changes; edits inside one entry are reported instead through Props_PrincipalChanged.
        /// </summary>
        private void DBCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _Dirty = true;
        }

        /// <summary>
        /// When the permissions tab first loads with nothing selected, the first permission is
        /// selected so its properties panel has content; a null or empty collection leaves the
        /// selection alone.
        /// </summary>
        private void PermsList_Loaded(object sender, RoutedEventArgs e)
        {
            if (_PermsList.SelectedIndex == -1 && _db.DB.Permissions != null && _db.DB.Permissions.Count > 0)
            {
                _PermsList.SelectedItem = _db.DB.Permissions[0];
            }
        }

        /// <summary>
        /// Same rule as PermsList_Loaded for the groups list.
        /// </summary>
        private void GroupsList_Loaded(object sender, RoutedEventArgs e)
        {
            if (_GroupsList.SelectedIndex == -1 && _db.DB.Groups != null && _db.DB.Groups.Count > 0)
            {
  
                _GroupsList.SelectedItem = _db.DB.Groups[0];
            }
        }

        /// <summary>
        /// Raised by a properties control when the shown principal was edited; also called directly
        /// by UserProperties_PasswordChanged, which passes null args that are not read.
        /// </summary>
        private void Props_PrincipalChanged(object sender, EventArgs args)
        {
            _Dirty = true;
        }

        /// <summary>
        /// Shows the message reported by a properties control in the page's error banner until
        /// Props_ErrorResolved hides it.
        /// </summary>
        private void Props_OnError(object sender, OnErrorEventArgs args)
        {
            ErrorMessageText = args.ErrorMsg;
            ErrorMessageVisibility = Visibility.Visible;
        }

        private void Props_ErrorResolved(object sender, EventArgs args)
        {
            ErrorMessageVisibility = Visibility.Collapsed;
            ErrorMessageText = "";
        }

        /// <summary>
        /// Records a password edit made in whichever user properties control is active. The user is
        /// listed once by name ignoring case. An edit to the logged-in user's own password makes a
        /// logout required after saving. For the user with the admin ID the encrypted keys are kept
        /// for the root password post in DBSaveCompleted. The page is then marked dirty.
        /// </summary>
        private void UserProperties_PasswordChanged(object sender, UserProperties.PasswordChangedEventArgs e)
        {
            if(!_passwordChangedUsers.Contains(_UserProperties.User, new PrincipalNameComparer<User>()))
                _passwordChangedUsers.Add(_UserProperties.User);

            if (IsLoggedInUser(_UserProperties.User))
            {
                _loggedInUserPasswdChanged = true;
                _logoutRequired = true;
            }
    
            // Keep the encrypted admin password for the server
            if (_UserProperties.User.ID == Constants.ADMIN_ID)
            {
                _passwordKeys = EncryptPassword.Encrypt(e.NewPassword);
            }
            Props_PrincipalChanged(sender, null);
        }
       
        /// <summary>
        /// The authenticator raises this off the UI thread, so all work is queued to the dispatcher
        /// before taking the lock.
        /// </summary>
        private void NIAuth_LogoutCompleted(object sender, LogoutCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The lock is shared with navigation, so the _isCurrentPage check and _needUpdate
                // stay consistent. If the page is not shown, or AuthDB has no DB yet, the refresh
                // waits for the next OnNavigatedTo.
                lock (_syncUpdate)
                {
                    InitPerms(NIAuthenticator.Instance.Permissions);

                    if (_isCurrentPage && !_firstView)
                    {
                            UpdateView();
                    }
                    else
                        _needUpdate = true;
                }
            });
        }

        /// <summary>
        /// Same steps as the logout handler: the new login's permissions can switch the page
        /// between full, single-user and empty views.
        /// </summary>
        private void NIAuth_LoginCompleted(object sender, LoginCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                lock (_syncUpdate)
                {
                    InitPerms(NIAuthenticator.Instance.Permissions);

                    if (_isCurrentPage && !_firstView)
                    {
                            UpdateView();
                    }
                    else
                        _needUpdate = true;
                }
            });
        }

        /// <summary>
        /// There are two cases. In single-user view the reply fills the form, as after a refresh or
        /// revert. In full view it is the reload after a password change, and only LastChanged is
        /// copied, so other unsaved edits in the list stay. A failed reply changes nothing.
        /// </summary>
        private void DBGetUserCompleted(object sender, Models.GetUserCompletedEventArgs e)
        {
            if (_singleUserView)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    _waitDlg.Close();

                    // On failure the form is left as it was.
                    if (e.Code != HttpStatusCode.OK)
                        MessageBox.Show(string.Format(StringLibrary.ErrorRetrievingDBStr, e.Code),
                            StringLibrary.ErrorStr, MessageBoxButton.OK);
                    else
                    {
                        // Like SetupFullView, a completed revert drops pending password and logout
                        // state because the form now shows the server copy.
                        if (_reverting)
                        {
                            _reverting = false;
                            _loggedInUserPasswdChanged = _logoutRequired = false;
                            _passwordChangedUsers.Clear();
                        }

                        // The form is initialized as an existing principal with the current
                        // permission flags; the page is then clean.
                        _SingleUserProperties.Init(e.User, HasGetDB, HasSetDB, false, _db.DB);
                        _Dirty = false;
                    }
                });
            }
            else if (HasGetDB && e.Code == HttpStatusCode.OK)
            {
                // In full view a failed reply is ignored; a successful one is applied on the
                // dispatcher because the list is bound to the UI.
                Dispatcher.BeginInvoke(() =>
                {
                    // Update the comparison timestamp of the
                    // matching user in the UI's list.
                    User original = AuthDBHelpers.LookupItem<User>(e.User.Name, _db.DB.Users);
                    original.LastChanged = e.User.LastChanged;
                });
            }
        }
    
        /// <summary>
        /// A flag is true only if exactly one permission matches its constant by name ignoring
        /// case. For example permissions named GetDB-constant and "Foo" give HasGetDB true and
        /// HasSetDB false, while two entries matching the same name give a count of 2 and therefore
        /// false.
        /// </summary>
        private void InitPerms(Permission[] perms)
        {
            // Can call SetDB and GetDB
            HasGetDB = perms.Where(p => p.Name.Equals(Constants.GETDB_NAME, StringComparison.OrdinalIgnoreCase)).Count() == 1;
            HasSetDB = perms.Where(p => p.Name.Equals(Constants.SETDB_NAME, StringComparison.OrdinalIgnoreCase)).Count() == 1;
        }

        /// <summary>
        /// The value is assigned on every call, but PropertyChanged is raised only when it actually
        /// changed.
        /// </summary>
        public bool HasGetDB { get { return _HasGetDB; } private set { var changed = _HasGetDB != value; _HasGetDB = value; if (changed && PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("HasGetDB")); } }
        public bool HasSetDB { get { return _HasSetDB; } private set { var changed = _HasSetDB != value; _HasSetDB = value; if (changed && PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("HasSetDB")); } }

        /// <summary>
        /// Unlike the login and logout handlers this takes the permissions from the event args
        /// instead of re-reading the authenticator.
        /// </summary>
        private void NIAuth_PermissionsChanged(object sender, PermissionsChangedEventArgs args)
        {
            Dispatcher.BeginInvoke(() =>
            {
                lock (_syncUpdate)
                {
                    InitPerms(args.Permissions);

                    if (_isCurrentPage && !_firstView)
                    {
                        UpdateView();
                    }
                    else
                        _needUpdate = true;
                }
            });
        }

        /// <summary>
        /// Hides the other two panels and shows the single-user form. The flag is set last;
        /// _UserProperties reads it, so from here on password edits, saves and reverts go to the
        /// single-user control.
        /// </summary>
        private void SingleUserView()
        {
            _FullView.Visibility = Visibility.Collapsed;
            _NoView.Visibility = Visibility.Collapsed;
            _SingleUserView.Visibility = Visibility.Visible;
            CanSave = false;

            _singleUserView = true;
        }

        /// <summary>
        /// The flag is cleared first so _UserProperties points at the full-view control before
        /// anything else runs; CanSave is reset because the lists are about to be reloaded.
        /// </summary>
        private void FullView()
        {
            _singleUserView = false;

            _FullView.Visibility = Visibility.Visible;
            _NoView.Visibility = Visibility.Collapsed;
            _SingleUserView.Visibility = Visibility.Collapsed;
            CanSave = false;
        }

        /// <summary>
        /// Shown when the user may not read the database and is not logged in; unlike the other two
        /// views it leaves CanSave as it is.
        /// </summary>
        private void NoView()
        {
            _singleUserView = false;

            _FullView.Visibility = Visibility.Collapsed;
            _SingleUserView.Visibility = Visibility.Collapsed;
            _NoView.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Picks the view, checking GetDB before login. With GetDB the full view is refreshed and
        /// DBRefreshCompleted binds the lists. Logged in without GetDB, only the user's own entry
        /// is fetched and DBGetUserCompleted fills the form. Otherwise the empty view is shown.
        /// HasSetDB plays no part in this choice. Every caller in this class reaches it on the
        /// dispatcher.
        /// </summary>
        private void UpdateView()
        {
            if (HasGetDB)
            {
                FullView();

                //Call it async, then let DBRefreshCompleted handle it.
                _db.DB.RefreshAsync();

            }
            else if (NIAuthenticator.Instance.LoggedIn)
            {
                SingleUserView();

                _db.DB.GetUserAsync(NIAuthenticator.Instance.Username);
            }
            else
            {
                NoView();
            }
        }

        /// <summary>
        /// Marks the page as shown and rebuilds the view only when _needUpdate is set: it starts
        /// true and is set again by auth events that arrive while the page is hidden or before
        /// init, and by a failed init.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            lock(_syncUpdate)
            {
                _isCurrentPage = true;
                              
                if (_needUpdate)
                {
                    // Cleared under the lock before starting the work, so an auth event arriving
                    // meanwhile sets it again rather than being lost.
                    _needUpdate = false;
                    
                    if (_firstView)
                    {
                        // First visit: AuthDB is initialized asynchronously and the view is only
                        // built once that finishes.
                        _db.BeginInit(null, ar =>
                        {
                            HttpStatusCode code = _db.EndInit(ar);
                            // Forbidden counts as success too: the subscriptions are made and
                            // UpdateView then chooses the view from the permission flags.
                            if (code == HttpStatusCode.OK || code == HttpStatusCode.Forbidden)
                            {
                                _firstView = false;
                                // Completion handlers are attached here, after init, so every
                                // later async DB call reports back to this page.
                                _db.DB.RefreshCompleted += DBRefreshCompleted;

                                _db.DB.SaveCompleted += DBSaveCompleted;
                                _db.DB.GetUserCompleted += DBGetUserCompleted;
                                _db.DB.SetUserCompleted += new EventHandler<SaveCompletedEventArgs>(DBSetUserCompleted);

                                Dispatcher.BeginInvoke(() => { UpdateView(); });
                            }
                            else
                            {
                                // This callback runs on its own thread. Init is tried again on the
                                // next navigation.
                                Dispatcher.BeginInvoke(() =>
                                {
                                    lock (_syncUpdate)
                                    {
                                        _needUpdate = true;
                                    }
                                    MessageBox.Show(string.Format(StringLibrary.ErrorRetrievingDBStr, code),
                                        StringLibrary.ErrorStr, MessageBoxButton.OK);
                                });
                            }
                        });
                    }
                    else
                    {
                        // Later visits rebuild the view, queued to the dispatcher instead of
                        // running inside the lock.
                        Dispatcher.BeginInvoke(() => { UpdateView(); });
                    }
                }
                               
            }
        }

        /// <summary>
        /// Cleared under the same lock the auth handlers use, so events arriving after this point
        /// defer their refresh through _needUpdate.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            lock(_syncUpdate)
            {
                _isCurrentPage = false;
            }
        }

        /// <summary>
        /// Shows and initializes a properties control only when exactly one item is selected; none
        /// or several selected hides it. The control receives the current permission flags and the
        /// DB, and must also be a UserControl for the visibility cast.
        /// </summary>
        private void ShowAndInitProperties<PrincipalT>(ListBox listbox, IPropertiesControlBase<PrincipalT> propsControl,
            PrincipalT p, bool isNew) where PrincipalT : Principal
        {
            // Hide the props if multiple selected
            if (listbox.SelectedItems.Count == 1)
            {
               propsControl.Init(p, HasGetDB, HasSetDB, isNew, _db.DB);
               (propsControl as UserControl).Visibility = Visibility.Visible;
            }
            else
            {
               (propsControl as UserControl).Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Immutable bundle of a principal, whether it is new, and the two permission flags at the
        /// time it was made.
        /// </summary>
        public class PrincipalInfo
        {
            public PrincipalInfo(Principal p, bool isNew, bool hasGetDB, bool hasSetDB)
            {
                Principal = p;
                IsNew = isNew;
                HasGetDB = hasGetDB;
                HasSetDB = hasSetDB;
            }

            public Principal Principal { get; private set; }
            public bool IsNew { get; private set; }
            public bool HasGetDB { get; private set; }
            public bool HasSetDB { get; private set; }
        }

        /// <summary>
        /// Adds the names of the groups to the principal information.
        /// </summary>
        public class UserInfo : PrincipalInfo
        {
            public UserInfo(User u, bool isNew, bool hasGetDB, bool hasSetDB, string[] groups) :
                base(u, isNew, hasGetDB, hasSetDB)
            {
                Groups = groups;
            }

            /// <summary>
            /// True if SetDB is held or the principal is the logged-in user by name ignoring case;
            /// e.g. with HasSetDB false and a principal named as the logged-in user it is still
            /// true.
            /// </summary>
            public bool HasSetDBOrIsLoggedInUser { get { return HasSetDB || IsLoggedInUser(Principal as User); } }
            public string[] Groups { get; private set; }
        }

        /// <summary>
        /// Routes to the single-user or full-view user control according to _singleUserView, so
        /// password handling, saving and reverting all act on whichever view is showing.
        /// </summary>
        private UserProperties _UserProperties
        {
            get
            {
                if (_singleUserView)
                {
                    return _SingleUserProperties;
                }
                else
                {
                    return _AllUserProperties;
                }
            }
        }

        /// <summary>
        /// Compares names ignoring case, and is false whenever nobody is logged in.
        /// </summary>
        private static bool IsLoggedInUser(User u)
        {
            return NIAuthenticator.Instance.LoggedIn
                && NIAuthenticator.Instance.Username.Equals(u.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-shows the user properties for the new selection, then enables Remove only with SetDB
        /// and a non-empty selection holding no built-in user and not the logged-in user; e.g.
        /// selecting two ordinary users enables it, while adding a built-in one to that selection
        /// disables it.
        /// </summary>
        private void UsersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowAndInitProperties(_UsersList, _UserProperties, _UsersList.SelectedItem as User, false);

            // Selecting builtin, logged-in, or multiple -> can't remove
            _UsersRemoveBtn.IsEnabled = HasSetDB
                && _UsersList.SelectedItems.Count > 0
                && _UsersList.SelectedItems.Cast<User>()
                .Where(i => i.BuiltIn || IsLoggedInUser(i)).Count() == 0;
        }

        #region "INotifyPropertyChanged"

        /// <summary>
        /// Raised by the bindable properties of this page, each only when its value changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Groups only refresh the properties panel; no remove button state is computed here.
        /// </summary>
        private void GroupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowAndInitProperties(_GroupsList, _GroupProperties, _GroupsList.SelectedItem as Group, false);
        }

        private void PermsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowAndInitProperties<Permission>(_PermsList, _PermissionProperties, _PermsList.SelectedItem as Permission, false);
            // Same rule as for users, except the logged-in user check: Remove needs SetDB, a
            // non-empty selection and no built-in permission in it.
            _RemovePermissionButton.IsEnabled = HasSetDB
                && _PermsList.SelectedItems.Count > 0
                && _PermsList.SelectedItems.Cast<Permission>()
                .Where(p => p.BuiltIn).Count() == 0;
        }

        /// <summary>
        /// A null from NewUser leaves everything as it was. The selection handler is detached while
        /// the new entry, found by name, is selected, so it does not initialize the panel as an
        /// existing user; the panel is instead initialized below with isNew true, and Remove is
        /// enabled directly.
        /// </summary>
        private void UserAdd_Click(object sender, RoutedEventArgs e)
        {
            User newUser = _db.DB.NewUser();
            if (newUser != null)
            {
                _UsersList.SelectionChanged -= UsersList_SelectionChanged;
                _UsersList.SelectedIndex = AuthDBHelpers.SearchByName(newUser.Name, _db.DB.Users);
                _UsersList.SelectionChanged += UsersList_SelectionChanged;
                _UsersRemoveBtn.IsEnabled = true;

                // Scroll back to top of properties
                _UserScrollViewer.ScrollToVerticalOffset(0.0);
                // Passing true marks the principal as new for the properties control.
                ShowAndInitProperties(_UsersList, _UserProperties, newUser, true);
            }
        }

        private void UserRemove_Click(object sender, RoutedEventArgs e)
        {
            // Removal goes through the DB by user name; the collection change then marks the page
            // dirty through DBCollectionChanged.
            RemoveSelectedItemsFromListBox(_UsersList, UsersList_SelectionChanged,
                _db.DB.Users, (string name) => _db.DB.RemoveUser(name));
        }

        /// <summary>
        /// Removes the selected items by name, with the list's SelectionChanged handler detached
        /// meanwhile, then selects the first item left so that the panel and Remove follow.
        /// </summary>
        private void RemoveSelectedItemsFromListBox<PrincipalT>(ListBox listbox, SelectionChangedEventHandler selectionChanged,
            IList<PrincipalT> items, Action<string> remove) where PrincipalT : Principal
        {
            // The handler stays detached while removing, so each removal does not re-initialize
            // the panel or button state.
            listbox.SelectionChanged -= selectionChanged;
            // The selection is copied with ToList first, because removing entries changes
            // SelectedItems during the loop.
            foreach (PrincipalT p in listbox.SelectedItems.Cast<PrincipalT>().ToList())
            {
                remove(p.Name);
            }
            listbox.SelectionChanged += selectionChanged;
            // Reattached before selecting, so this final selection refreshes the panel and Remove
            // button; an empty collection selects null, which hides the panel.
            listbox.SelectedItem = items.FirstOrDefault();
        }

        /// <summary>
        /// Same sequence as UserAdd_Click, for permissions.
        /// </summary>
        private void AddPermission_Click(object sender, RoutedEventArgs e)
        {
            Permission newPerm = _db.DB.NewPermission();
            if (newPerm != null)
            {
                _PermsList.SelectionChanged -= PermsList_SelectionChanged;
                _PermsList.SelectedIndex = AuthDBHelpers.SearchByName(newPerm.Name, _db.DB.Permissions);
                _PermsList.SelectionChanged += PermsList_SelectionChanged;
                _RemovePermissionButton.IsEnabled = true;

                _PermissionScrollViewer.ScrollToVerticalOffset(0.0);
                ShowAndInitProperties(_PermsList, _PermissionProperties, newPerm, true);
            }
        }

        private void RemovePermission_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelectedItemsFromListBox(_PermsList, PermsList_SelectionChanged,
                _db.DB.Permissions, (string name) => _db.DB.RemovePermission(name));
        }

        /// <summary>
        /// Full view only: compares the permissions the authenticator currently reports with those
        /// the edited database would give the logged-in user, by name ignoring case; a difference
        /// means the login's permissions will change after saving. In single-user view or when not
        /// logged in it returns false.
        /// </summary>
        private bool LoggedInUserPermissionChanged()
        {
            if (NIAuthenticator.Instance.LoggedIn && !_singleUserView)
            {
                Permission[] loggedInPermissions = NIAuthenticator.Instance.Permissions;

                Permission[] dbPermissions = GetUserAggregatePermissions(NIAuthenticator.Instance.Username);

                return !Utils.IEnumerableEquals(dbPermissions, loggedInPermissions,
                    delegate(Permission p1, Permission p2)
                    {
                        return StringComparer.InvariantCultureIgnoreCase.Compare(p1.Name, p2.Name);
                    }
                    );
            }

            return false;
        }

        /// <summary>
        /// Warns first when saving will require a logout; cancel returns before anything is sent.
        /// With both rights the whole database goes through SaveAsync and DBSaveCompleted.
        /// Otherwise a single user goes through SetUserAsync and DBSetUserCompleted.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_loggedInUserPasswdChanged || LoggedInUserPermissionChanged())
            {
                if (MessageBox.Show(StringLibrary.LogoutRequiredWarning,
                        StringLibrary.WarningStr, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return;
                }
                else
                {
                    _logoutRequired = true;
                }
            }

            _waitDlg.Show();

            if (HasSetDB && HasGetDB)
                _db.DB.SaveAsync();
            else
            {
                User u = null;
                // In this branch at least one right is missing: SetDB only, or neither, sends the
                // user shown in the active properties control; GetDB only sends the logged-in
                // user's entry from the list.
                if (HasSetDB || !HasGetDB)
                {
                    u = _UserProperties.User;
                }
                else if (HasGetDB)
                {
                    u = AuthDBHelpers.LookupItem(NIAuthenticator.Instance.Username, _db.DB.Users);
                }

                _db.DB.SetUserAsync(u);
            }
        }

        /// <summary>
        /// Without unsaved changes no confirmation is asked, as the button then reads as refresh.
        /// _reverting tells the completion handler to drop pending password and logout state. With
        /// GetDB the whole database is reloaded, otherwise only the form's user.
        /// </summary>
        private void Revert_Click(object sender, RoutedEventArgs e)
        {
            if (!_Dirty || MessageBox.Show(StringLibrary.RevertWarningStr,
                    StringLibrary.WarningStr, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                _reverting = true;

                _waitDlg.Show();

                if (HasGetDB)
                    _db.DB.RefreshAsync();
                else
                    _db.DB.GetUserAsync(_UserProperties.User.Name);
            }
        }

        // Check that the logged-in user's permissions are different from
        // what is in _SingleUserProperties' permissions.
        private bool CheckPermissions()
        {
            // Names are compared ignoring case; with GetDB the logged-in user's entry is found in
            // the list by name and its direct permission names are compared.
            bool permsModified = false;

            if (NIAuthenticator.Instance.LoggedIn && _singleUserView)
            {
                permsModified = !Utils.IEnumerableEquals(
                    _SingleUserProperties.User.Permissions.Permission,
                    NIAuthenticator.Instance.Permissions.Select(p => p.Name).ToArray(),
                    delegate(string p1, string p2)
                    {
                        return StringComparer.InvariantCultureIgnoreCase.Compare(p1, p2);
                    });
            }

            if (HasGetDB)
            {
                permsModified = !Utils.IEnumerableEquals(
                    _db.DB.Users.Where(u => u.Name.Equals(
                        NIAuthenticator.Instance.Username, StringComparison.OrdinalIgnoreCase))
                    .Select(u => u.Permissions.Permission)
                    .ElementAt(0),
                    NIAuthenticator.Instance.Permissions.Select(p => p.Name).ToArray(),
                    delegate(string p1, string p2)
                    {
                        return StringComparer.InvariantCultureIgnoreCase.Compare(p1, p2);
                    });
            }

            return permsModified;
        }

        /// <summary>
        /// Completion of a single-user save; on success the page is clean and continues with logout
        /// or re-fetching, but no root password post is made here as in DBSaveCompleted.
        /// </summary>
        private void DBSetUserCompleted(object sender, SaveCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                _waitDlg.Close();

                if (e.Code != HttpStatusCode.OK)
                    MessageBox.Show(string.Format(StringLibrary.UploadingUserError, e.Code.ToString()),
                        StringLibrary.ErrorStr, MessageBoxButton.OK);
                else
                {
                    _Dirty = false;
                    LogoutOrUpdateUserInfo();
                }
            });
        }

        /// <summary>
        /// Gathers the user's own permissions plus those of every group that lists the user by name
        /// or is the Everyone group, each resolved to its entry in the permissions list. For
        /// example own [A], a member group with [A, B] and Everyone with [C] give [A, B, C] after
        /// duplicates are removed with PrincipalNameComparer.
        /// </summary>
        private Permission[] GetUserAggregatePermissions(string username)
        {
            User u = AuthDBHelpers.LookupItem(username, _db.DB.Users);
            List<Permission> aggregatePermissions = new List<Permission>(
                u.Permissions.Permission.Select((string p) => AuthDBHelpers.LookupItem(p, _db.DB.Permissions))
                );

            foreach (Group g in _db.DB.Groups)
            {
                if (
                    g.Users.User.Contains(username) ||
                    g.ID == Constants.EVERYONE_ID
                   )
                {
                    aggregatePermissions.AddRange(g.Permissions.Permission.Select((string p) =>
                        AuthDBHelpers.LookupItem(p, _db.DB.Permissions)
                    ));
                }
            }

            return aggregatePermissions.Distinct(new PrincipalNameComparer<Permission>()).ToArray();
        }

        /// <summary>
        /// Returns false only when a logout would be needed and the user cancels the warning; on OK
        /// it marks the logout as required and returns true, as it also does when no logout is
        /// needed.
        /// </summary>
        private bool CheckPermissionsAndPasswordAndLogoutIfNeeded()
        {
            if (_loggedInUserPasswdChanged || CheckPermissions())
            {
                if (MessageBox.Show(StringLibrary.LogoutRequiredWarning,
                        StringLibrary.WarningStr, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    _logoutRequired = true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs after a successful save. If a logout is required it starts it and drops pending
        /// password state; the logout event then rebuilds the view. Otherwise each user whose
        /// password changed is fetched again, and DBGetUserCompleted copies the new LastChanged
        /// into the list or re-initializes the single-user form.
        /// </summary>
        private void LogoutOrUpdateUserInfo()
        {
            if (_logoutRequired)
            {
                NIAuthenticator.Instance.LogoutAsync();
                _logoutRequired = false;
                _loggedInUserPasswdChanged = false;
                _passwordChangedUsers.Clear();
            }
            else
            {
                foreach (User u in _passwordChangedUsers)
                {
                    _db.DB.GetUserAsync(u.Name);
                }
                _passwordChangedUsers.Clear();
            }
        }

        /// <summary>
        /// Treats principals as equal when their names match ignoring case; used to keep the
        /// password-change list and the aggregated permissions free of duplicates.
        /// </summary>
        private class PrincipalNameComparer<T> : IEqualityComparer<T>
            where T : Principal
        {
            public bool Equals(T x, T y)
            {
                return x.Name.Equals(y.Name, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(T obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}
