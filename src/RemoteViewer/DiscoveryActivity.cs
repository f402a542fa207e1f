/*
 * Shows saved favorite servers and servers found by network discovery in two grids, and turns a
 * tap on either into a remote-view connection. Taps go through StartConnection, which first shows
 * a warning dialog unless the warning was accepted or view-only mode is on, then rebuilds the
 * application-wide protocol object and waits for its listener callbacks. OnConnect opens the
 * remote view activity, OnLoginRequired shows a login dialog, and OnError tears the protocol down
 * and reports the cause. Both adapters reserve cell 0 for an action button and reload from manager
 * snapshots when their manager raises an update event, which the activity only listens to between
 * OnResume and OnPause.
 */
using HMI;
using HMI.Utils;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MonoDroid.ActionBarSample;
using Android.Util;
using Android.Media;
using Android.Graphics;
using RemoteViewer.Protocol;

namespace RemoteViewer
{
    /// <summary>
    /// Because orientation and screen-size changes are declared as handled here, rotating the
    /// device calls OnConfigurationChanged instead of recreating the activity, so the grids,
    /// adapters, stored long-press positions and open dialogs carry over unchanged.
    /// </summary>
    [Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Label = "@string/app_name", MainLauncher = false, Icon = "@drawable/mobile_icon_ixvivan")]
    public class DiscoveryActivity : Activity, IProtocolListener
    {
        /// <summary>
        /// Log tag; the nested adapters use it too, since nested classes can read the outer class's
        /// private constants.
        /// </summary>
        private const String TAG = "DiscoveryActivity";

        /// <summary>
        /// Grid position of the favorite cell that was last long-pressed. The long-press menu, the
        /// edit dialog's OK handler and OnPrepareDialog all read it later, so it must still point
        /// at the same favorite when those run. The long-click handler only stores positions above
        /// 0, because 0 is the add button.
        /// </summary>
        private int mLongPressFavoriteItemPosition = 0;
        /// <summary>
        /// Grid position of the nearby cell that was last long-pressed; the nearby long-press menu
        /// reads it when an item is chosen. As with favorites, only positions above 0 are stored.
        /// </summary>
        private int mLongPressNearbyItemPosition = 0;

        /// <summary>
        /// Ids passed to the managed ShowDialog(int); OnCreateDialog builds the dialog for an id on
        /// its first show and OnPrepareDialog refreshes its contents before every show.
        /// </summary>
        private const int CONNECTION_ADD_ENTRY_DIALOG = 1;
        private const int CONNECTION_EDIT_ENTRY_DIALOG = 2;
        private const int LONG_PRESS_FAVORITE_ITEM_LIST_DIALOG = 3;
        private const int LONG_PRESS_NEARBY_ITEM_LIST_DIALOG = 4;
        private const int SETTINGS_DIALOG = 5;

        /// <summary>
        /// Written into the add dialog's port field and used by StartConnection when the caller
        /// passes no port.
        /// </summary>
        public const ushort DEFAULT_PORT = 6002;

        /// <summary>
        /// Application object shared by every activity; it holds the protocol instance, the
        /// preferred screen size and the warning-accepted flag, so these survive leaving this
        /// activity.
        /// </summary>
        private RemoteViewerApplication mApp;
        /// <summary>
        /// The four managers are singletons taken from their Instance properties in OnCreate; the
        /// adapters fetch the same instances themselves.
        /// </summary>
        private AirFavoritesManager mFavoriteManager;
        private AirDiscoveryManager mDiscoveryManager;
        private AirPreferenceManager mPreferenceManager;
        private ThumbnailManager mThumbnailManager;

        /// <summary>
        /// Equal to this; used as the Context for dialogs and inflaters and passed to the login
        /// dismiss listener.
        /// </summary>
        private DiscoveryActivity mContext;
        private ExpandableGridView gridViewFavorite;
        private FavoriteAdapter favoriteAdapter;
        private GridView gridViewNearby;
        private NearbyAdapter nearbyAdapter;
        /// <summary>
        /// Shown while a connection attempt runs. OnConnect and OnError only act when it is not
        /// null, and the login dismiss listener dismisses it, so it must exist before the protocol
        /// is started.
        /// </summary>
        private ProgressDialog progressDialog;
        /// <summary>
        /// Login dialog built in OnCreate or on demand; destroyLoginDialog sets it back to null so
        /// OnLoginRequired builds a new one.
        /// </summary>
        private AlertDialog loginDialog;
        /// <summary>
        /// Update alert built lazily by buildUpdateDialog and reused on later new-version errors.
        /// </summary>
        private AlertDialog mUpdateDialog;

        /// <summary>
        /// Custom action bar view from the layout; holds the title, the optional view-only
        /// indicator, the settings button and the scan progress spinner.
        /// </summary>
        private ActionBar fakeActionBar;

        private TextView favoriteEmptyTextView;
        private TextView nearbyEmptyTextView;

        /// <summary>
        /// Fields of the add dialog, assigned when OnCreateDialog first inflates it;
        /// OnPrepareDialog writes them, so they stay null until the add dialog has been created
        /// once.
        /// </summary>
        private EditText addNameEditText;
        private EditText addAddresseEditText;
        private EditText addPortEditText;

        /// <summary>
        /// Fields of the edit dialog, a second inflation of the same layout, so add and edit
        /// dialogs keep separate views.
        /// </summary>
        private EditText editNameEditText;
        private EditText editAddresseEditText;
        private EditText editPortEditText;

        /// <summary>
        /// Settings checkboxes, assigned in createSettingsDialog, loaded from preferences in
        /// OnPrepareDialog and written back by the settings OK button.
        /// </summary>
        private CheckBox showDiagnosisCheckBox;
        private CheckBox touchVisualFeedbackCheckBox;
        private CheckBox beepWhenTouchCheckBox;
        private CheckBox wakelockCheckBox;
        private CheckBox viewOnlyCheckBox;

        /// <summary>
        /// Credential fields of the login dialog, replaced every time generateLoginDialog inflates
        /// a new layout.
        /// </summary>
        private EditText editText_username;
        private EditText editText_password;

        /// <summary>
        /// Warning dialog state kept in plain fields so OnSaveInstanceState can store it and
        /// OnResume can reopen the dialog with the same address, port and checkbox state.
        /// </summary>
        private Dialog mWarningDialog = null;
        private bool mIsWarningDialogShowing = false;
        private bool mIsCheckboxChecked = false;
        private String mWarningDialogAddress = null;
        private ushort mWarningDialogPort = 0;

        /// <summary>
        /// Privacy dialog built once on demand; the flag below follows whether it is on screen.
        /// </summary>
        private Dialog mIXVIVANDataPrivacyDialog = null;
        private bool mIsIXVIVANDataPrivacyDialogShowing = false;

        // Settings dialog items
        private TextView copyright = null;
        /// <summary>
        /// Settings dialog views; upgrade stays null until the settings dialog is built, which
        /// hidePurchaseButtons checks.
        /// </summary>
        private Button privNotice = null;
        private LinearLayout privNoticeLayout = null;
        private Button upgrade = null;
        private LinearLayout upgradeLayout = null;
        private String version = null;

        /// <summary>
        /// Handlers created once in OnCreate and kept in fields so OnPause can remove the very same
        /// delegate instances that OnResume added. Each one moves its work onto the UI thread
        /// because the adapters and toasts touch views.
        /// </summary>
        private Action<RemoteApplication> thumbnailUpdate;
        private Action favoriteUpdate;
        private Action discoveryUpdate;
        private Action<DiscoveryState> discoveryComplete;

        /// <summary>
        /// Sets up shared state, managers, grids and click handlers, starts the first nearby scan,
        /// and shows the privacy dialog until it has been agreed to.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            mContext = this;
            mApp = (RemoteViewerApplication)mContext.Application;

            // Each new instance starts with the warning unaccepted, so the first connection shows
            // it again; OnRestoreInstanceState, which runs after OnCreate, can set it back from a
            // saved bundle.
            mApp.WarningDialogAccepted = false;

            // store screen size for connections
            mApp.PreferredWidth = this.WindowManager.DefaultDisplay.Width;
            // The preferred size is kept in landscape order: if the display reports portrait, the
            // two values are swapped, so a 720 x 1280 display stores width 1280 and height 720.
            mApp.PreferredHeight = this.WindowManager.DefaultDisplay.Height;
            if (mApp.PreferredHeight > mApp.PreferredWidth)
            {
                int temp = mApp.PreferredHeight;
                mApp.PreferredHeight = mApp.PreferredWidth;
                mApp.PreferredWidth = temp;
            }

            mFavoriteManager = AirFavoritesManager.Instance;
            mFavoriteManager.CheckSp2Favoritedata(this);
            mDiscoveryManager = AirDiscoveryManager.Instance;
            mPreferenceManager = AirPreferenceManager.Instance;
            mThumbnailManager = ThumbnailManager.Instance;

            // Must come before the FindViewById calls below, which would otherwise find nothing.
            SetContentView(Resource.Layout.Discovery);

            gridViewFavorite = FindViewById<ExpandableGridView>(Resource.Id.gridView_favorite);
            gridViewNearby = FindViewById<GridView>(Resource.Id.gridView_nearby);
            fakeActionBar = FindViewById<ActionBar>(Resource.Id.actionbar);
            favoriteEmptyTextView = FindViewById<TextView>(Resource.Id.favorite_empty_list_text);
            nearbyEmptyTextView = FindViewById<TextView>(Resource.Id.nearby_empty_list_text);

            // Reads mPreferenceManager, so it has to follow the manager assignments above.
            BuildFakeActionBar();

            // The adapter constructor reads favoriteEmptyTextView to set its visibility, so that
            // view must be looked up first.
            favoriteAdapter = new FavoriteAdapter(this);
            gridViewFavorite.Adapter = favoriteAdapter;
            gridViewFavorite.ItemClick += (sender, e) =>
            {
                // Position 0 is the add cell; any other position p maps to favorite p-1 through
                // the adapter indexer.
                if (e.Position > 0)
                {
                    // regular item pressed - connect to server
                    AirApplication aa = favoriteAdapter[e.Position];
                    StartConnection(aa.HostString, aa.RemoteDisplayPort);
                }
                else
                {
                    // add favorite item pressed - show add favorite dialog
                    ShowDialog(CONNECTION_ADD_ENTRY_DIALOG);
                }
            };
            // A long press only records the position and opens the menu; the menu reads the entry
            // when an item is chosen.
            gridViewFavorite.ItemLongClick += (sender, e) =>
            {
                // don't allow editing/deleting first cell with Add Favorites icon
                if (e.Position > 0)
                {
                    mLongPressFavoriteItemPosition = e.Position;
                    ShowDialog(LONG_PRESS_FAVORITE_ITEM_LIST_DIALOG);
                }
            };

            // NearbyAdapter copies fakeActionBar in its constructor, so it must be created after
            // that lookup; StartDiscovery then shows the spinner and begins the first scan at
            // once.
            nearbyAdapter = new NearbyAdapter(this);
            gridViewNearby.Adapter = nearbyAdapter;
            nearbyAdapter.StartDiscovery();
            gridViewNearby.ItemClick += (sender, e) =>
            {
                // Position 0 is the scan cell; StartDiscovery does nothing while a scan is already
                // running.
                if (e.Position > 0)
                {
                    // regular item pressed - connect to server
                    StartConnection(nearbyAdapter[e.Position].HostString, nearbyAdapter[e.Position].RemoteDisplayPort);
                }
                else
                {
                    // start nearby scan again
                    nearbyAdapter.StartDiscovery();
                }
            };
            gridViewNearby.ItemLongClick += (sender, e) =>
            {
                // don't allow editing/deleting first cell with Refresh icon
                if (e.Position > 0)
                {
                    mLongPressNearbyItemPosition = e.Position;
                    ShowDialog(LONG_PRESS_NEARBY_ITEM_LIST_DIALOG);
                }
            };

            // Builds the login dialog up front; the null check lets an earlier OnLoginRequired
            // call keep the dialog it already built.
            RunOnUiThread(() => { if (loginDialog == null) { loginDialog = generateLoginDialog(); } });

            // A thumbnail change is checked against favorites first; the nearby grid is only
            // checked when no favorite matches, so a server in both lists refreshes just the
            // favorites grid.
            thumbnailUpdate = ra =>
            {
                RunOnUiThread(() =>
                {
                    if (!favoriteAdapter.CheckUpdate(ra))
                        nearbyAdapter.CheckUpdate(ra);
                });
            };

            favoriteUpdate = () =>
            {
                RunOnUiThread(() =>
                {
                    favoriteAdapter.NotifyDataSetChanged();
                });
            };

            discoveryUpdate = () =>
            {
                RunOnUiThread(() =>
                {
                    nearbyAdapter.NotifyDataSetChanged();
                });
            };

            // Runs when a discovery round ends. Each listed network state gets its own message;
            // any other state falls to the default and shows the timeout text.
            discoveryComplete = s =>
            {
                RunOnUiThread(() =>
                {
                    // Important to stop application discovery, so battery will deplete when app is left with no access point
                    nearbyAdapter.StopDiscovery(); 
                    string message = null;
                    switch (s)
                    {
                        case DiscoveryState.NETWORK_FAILURE:
                            message = GetString(Resource.String.network_error_title);
                            break;
                        case DiscoveryState.NETWORK_UNAVAILABLE:
                            message = GetString(Resource.String.network_lost_title);
                            break;
                        default:
                            message = GetString(Resource.String.network_timeout_title);
                            break;
                    }
                    Toast.MakeText(this, message, ToastLength.Short).Show();
                });
            };

            // The privacy dialog keeps appearing on each new instance until its OK button sets
            // AgreePrivacy.
            if (!mPreferenceManager.AgreePrivacy)
            {
                ShowIXVIVANDataPrivacyDialog();
            }
        }

        /// <summary>
        /// Simple alert with an OK button, built and shown on the UI thread so callers on any
        /// thread can use it. The empty OK handler is enough because pressing a dialog button
        /// closes the alert. Volume keys adjust the music stream while it is shown.
        /// </summary>
        private void ShowDialog(string title, string message, int icon)
        {
            RunOnUiThread(() =>
            {
                AlertDialog dialog = new AlertDialog.Builder(this).Create();
                dialog.SetTitle(title);
                dialog.SetMessage(message);
                dialog.SetCanceledOnTouchOutside(false);
                dialog.SetButton(GetString(Android.Resource.String.Ok), (sender, e) => { });
                dialog.SetIcon(icon);
                dialog.Show();
                dialog.VolumeControlStream = Stream.Music;
            });
        }

        /// <summary>
        /// Reached instead of recreation on rotation (see the Activity attribute); the action bar
        /// actions are removed and added again under the new configuration.
        /// </summary>
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            RefreshFakeActionBar();
            base.OnConfigurationChanged(newConfig);
        }

        /// <summary>
        /// Adds the view-only indicator only while view-only mode is on, then the settings button.
        /// It only appends, so changes after OnCreate must go through RefreshFakeActionBar to avoid
        /// duplicate actions.
        /// </summary>
        private void BuildFakeActionBar()
        {
            fakeActionBar.SetTitle(Resource.String.app_name);
            fakeActionBar.SetHomeAction(new ActionBarAction(this, Resource.Drawable.ixvivan_logo, null, null));
            if (mPreferenceManager.ViewOnlyEnabled)
            {
                fakeActionBar.AddAction(new ActionBarAction(this, Resource.Drawable.vobutton, GetString(Resource.String.viewonly_setting), null));
            }
            fakeActionBar.AddAction(new ActionBarAction(this, Resource.Drawable.settings_icon, GetString(Resource.String.settings), delegate { ShowDialog(SETTINGS_DIALOG); }));
        }

        /// <summary>
        /// Clears all actions first so BuildFakeActionBar starts from an empty bar; used after
        /// view-only mode is switched in settings or from the warning dialog.
        /// </summary>
        private void RefreshFakeActionBar()
        {
            fakeActionBar.RemoveAllActions();
            BuildFakeActionBar();
        }

        /// <summary>
        /// Unless the warning was accepted or view-only is on, the request is parked in the warning
        /// dialog, whose buttons call back here with the same address and port. Otherwise any
        /// previous protocol is stopped and destroyed before a new one is created, so only one
        /// attempt is live. The progress dialog's Cancel tears the protocol down again; OnConnect
        /// or OnError dismisses it.
        /// </summary>
        private void StartConnection(String address, ushort port = DEFAULT_PORT)
        {
            if (!mApp.WarningDialogAccepted && !mPreferenceManager.ViewOnlyEnabled)
            {
                ShowWarningDialog(address, port);
                return;
            }

            mApp.StopGeniusProtocol(this);
            mApp.DestroyGeniusProtocol();
            mApp.CreateGeniusProtocol(address, port);

            progressDialog = new ProgressDialog(mContext);
            progressDialog.SetMessage(GetString(Resource.String.waiting_connection));
            progressDialog.SetButton(GetString(Android.Resource.String.Cancel), (_sender, e) => { mApp.StopGeniusProtocol(this); mApp.DestroyGeniusProtocol(); });
            progressDialog.Show();

            // Started last, after the progress dialog exists, because OnConnect and OnError only
            // act when progressDialog is set.
            mApp.StartGeniusProtocol(this);
        }

        /// <summary>
        /// Called by the managed dialog system the first time an id is shown; unknown ids return
        /// null.
        /// </summary>
        protected override Dialog OnCreateDialog(int id)
        {
            switch (id)
            {
                case CONNECTION_ADD_ENTRY_DIALOG:
                    return createAddEntryDialog();
                case CONNECTION_EDIT_ENTRY_DIALOG:
                    return createEditEntryDialog();
                case LONG_PRESS_FAVORITE_ITEM_LIST_DIALOG:
                    return createLongPressFavoriteItemDialog();
                case LONG_PRESS_NEARBY_ITEM_LIST_DIALOG:
                    return createLongPressNearbyItemDialog();
                case SETTINGS_DIALOG:
                    return createSettingsDialog();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Inflates the entry layout and keeps its three fields for OnPrepareDialog. On OK the raw
        /// name, address and port text go to AddNewFavorite, which decides validity; only a non-OK
        /// result shows a toast.
        /// </summary>
        private Dialog createAddEntryDialog()
        {
            LayoutInflater inflater = LayoutInflater.From(mContext);
            View layout = inflater.Inflate(Resource.Layout.connection_add_entry_dialog, null);
            addNameEditText = layout.FindViewById<EditText>(Resource.Id.edit_decription);
            addAddresseEditText = layout.FindViewById<EditText>(Resource.Id.edit_address);
            addPortEditText = layout.FindViewById<EditText>(Resource.Id.edit_port);

            return new AlertDialog.Builder(mContext)
                    .SetTitle(GetString(Resource.String.add_entry))
                    .SetView(layout)
                    .SetPositiveButton(Android.Resource.String.Ok, (sender, e) =>
            {
                AddNewFavoriteResult result = mFavoriteManager.AddNewFavorite(addNameEditText.Text, addAddresseEditText.Text, addPortEditText.Text);
                String errorMessage = "";
                switch (result)
                {
                    case AddNewFavoriteResult.ALREADY_ADDED: errorMessage = GetString(Resource.String.entry_exists);
                        break;
                    case AddNewFavoriteResult.INVALID_IPADDRESS: errorMessage = GetString(Resource.String.invalid_ip_address);
                        break;
                    case AddNewFavoriteResult.INVALID_PORT: errorMessage = GetString(Resource.String.invalid_port_number);
                        break;
                }
                if (result != AddNewFavoriteResult.OK)
                    Toast.MakeText(mContext, errorMessage, ToastLength.Short).Show();

            })
                    .SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { })
                    .Create();
        }

        /// <summary>
        /// Reuses the add-entry layout with its own field references. The port is parsed here with
        /// UInt16.Parse, so empty, non-numeric or out-of-range text such as 70000 throws and the
        /// catch reports it as an invalid port; other checks come back from Replace as a result
        /// code.
        /// </summary>
        private Dialog createEditEntryDialog()
        {
            LayoutInflater inflater = LayoutInflater.From(mContext);
            View layout = inflater.Inflate(Resource.Layout.connection_add_entry_dialog, null);
            editNameEditText = layout.FindViewById<EditText>(Resource.Id.edit_decription);
            editAddresseEditText = layout.FindViewById<EditText>(Resource.Id.edit_address);
            editPortEditText = layout.FindViewById<EditText>(Resource.Id.edit_port);

            Log.Debug(TAG, "mLongPressFavoriteItemPosition: " + mLongPressFavoriteItemPosition);

            return new AlertDialog.Builder(mContext)
                    .SetTitle(GetString(Resource.String.edit_entry))
                    .SetView(layout)
                    .SetPositiveButton(Android.Resource.String.Ok, (sender, e) =>
                    {
                        try {
                            // Reads the favorite at the stored long-press position when OK is
                            // pressed, not when the dialog opened.
                            AirApplication original = favoriteAdapter[mLongPressFavoriteItemPosition];
                            AirApplication edited = new AirApplication(editNameEditText.Text, editAddresseEditText.Text, UInt16.Parse(editPortEditText.Text));
                            AddNewFavoriteResult result = mFavoriteManager.Replace(original, edited);
                            String errorMessage = "";
                            switch (result)
                            {
                                case AddNewFavoriteResult.INVALID_IPADDRESS: errorMessage = GetString(Resource.String.invalid_ip_address);
                                    break;
                                case AddNewFavoriteResult.INVALID_PORT: errorMessage = GetString(Resource.String.invalid_port_number);
                                    break;
                            }
                            if (result != AddNewFavoriteResult.OK)
                                Toast.MakeText(mContext, errorMessage, ToastLength.Short).Show();
                        } catch (Exception) {
                            Toast.MakeText(mContext, GetString(Resource.String.invalid_port_number), ToastLength.Short).Show();
                        }
                    })
                    .SetNegativeButton(Android.Resource.String.Cancel, (sender, e) => { })
                    .Create();
        }

        /// <summary>
        /// Menu indices 0, 1 and 2 follow the order of the three strings: connect, edit, remove.
        /// </summary>
        private Dialog createLongPressFavoriteItemDialog()
        {
            return new AlertDialog.Builder(mContext)
                    .SetItems(new String[] { GetString(Resource.String.connect), GetString(Resource.String.edit), GetString(Resource.String.remove) }, (sender, e) =>
                    {
                        // Looked up at selection time from the stored position; the long-click
                        // handler only stores positions above 0.
                        AirApplication entry = favoriteAdapter[mLongPressFavoriteItemPosition];
                        switch (e.Which)
                        {
                            // Connect
                            case 0:
                                StartConnection(entry.HostString, entry.RemoteDisplayPort);
                                break;
                            // Trigger entry edit dialog
                            case 1:
                                // The edit dialog is filled by OnPrepareDialog from the same
                                // stored position, so it shows this entry.
                                ShowDialog(CONNECTION_EDIT_ENTRY_DIALOG);
                                break;
                            // Remove from favorites
                            case 2:
                                mFavoriteManager.RemoveFromFavorites(entry);
                                break;
                        }
                    })
                    .Create();
        }

        /// <summary>
        /// Menu indices 0 and 1 follow the order of the two strings: connect, add to favorites.
        /// </summary>
        private Dialog createLongPressNearbyItemDialog()
        {
            return new AlertDialog.Builder(mContext)
                    .SetItems(new String[] { GetString(Resource.String.connect), GetString(Resource.String.add_to_favorites) }, (sender, e) =>
                    {
                        AirApplication entry = nearbyAdapter[mLongPressNearbyItemPosition];
                        switch (e.Which)
                        {
                            // Connect
                            case 0:
                                StartConnection(entry.HostString, entry.RemoteDisplayPort);
                                break;
                            // Add to favorites
                            case 1:
                                mFavoriteManager.AddDiscoveryToFavorites(entry);
                                break;
                        }
                    })
                    .Create();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>
        /// Hides the upgrade row and collapses it to zero size so it takes no room in the settings
        /// layout. Returns early before the settings dialog has been built.
        /// </summary>
        private void hidePurchaseButtons()
        {
            if (upgrade == null)
                return;
            upgrade.Visibility = ViewStates.Invisible;
            upgrade.SetHeight(0);
            upgradeLayout.LayoutParameters = new LinearLayout.LayoutParams(0, 0);
            upgradeLayout.Visibility = ViewStates.Invisible;
        }

        private Dialog createSettingsDialog()
        {
            LayoutInflater lInflater = LayoutInflater.From(mContext);
            View layout = lInflater.Inflate(Resource.Layout.settings, null);
            layout.SetMinimumWidth(Window.WindowManager.DefaultDisplay.Width);
            PackageInfo pInfo = mContext.PackageManager.GetPackageInfo(PackageName, 0);
            version = pInfo.VersionName;
            copyright = (TextView)layout.FindViewById(Resource.Id.settings_copyright);
            copyright.Text = string.Format("{0} {1} {2}\n{3}\n{4}", GetString(Resource.String.app_name), GetString(Resource.String.version), version, GetString(Resource.String.company), GetString(Resource.String.copyright));
            if (mContext.WindowManager.DefaultDisplay.Width < 460)
                copyright.SetMinWidth(mContext.WindowManager.DefaultDisplay.Width);
            showDiagnosisCheckBox = layout.FindViewById<CheckBox>(Resource.Id.settings_show_diagnosis);
            touchVisualFeedbackCheckBox = layout.FindViewById<CheckBox>(Resource.Id.settings_touch_visual_feedback);
            beepWhenTouchCheckBox = layout.FindViewById<CheckBox>(Resource.Id.settings_beep_when_touch);
            wakelockCheckBox = layout.FindViewById<CheckBox>(Resource.Id.settings_wakelock);
            viewOnlyCheckBox = layout.FindViewById<CheckBox>(Resource.Id.settings_viewonly);
            privNoticeLayout = (LinearLayout)layout.FindViewById(Resource.Id.layout_privacy_notice);
            privNotice = layout.FindViewById<Button>(Resource.Id.button_privacy_notice);
            // The settings privacy button reopens the same privacy dialog shown at startup.
            privNotice.Click += (object sender, EventArgs e) =>
            {
                ShowIXVIVANDataPrivacyDialog();
            };
            upgradeLayout = (LinearLayout)layout.FindViewById(Resource.Id.layout_upgrade);
            upgrade = layout.FindViewById<Button>(Resource.Id.button_upgrade);
            // Called right after upgrade and upgradeLayout are found, so the early return in
            // hidePurchaseButtons does not apply here.
            hidePurchaseButtons();
            return new AlertDialog.Builder(mContext)
                .SetTitle(Resource.String.settings)
                .SetView(layout)
                .SetIcon(Android.Resource.Drawable.IcDialogDialer)
                .SetPositiveButton(Android.Resource.String.Ok, (sender, e) =>
                {
                    // Read before the writes below so a switch from view-only on to off can be
                    // detected.
                    bool viewOnlyBefore = mPreferenceManager.ViewOnlyEnabled;
                    mPreferenceManager.ShowDiagnosis = showDiagnosisCheckBox.Checked;
                    mPreferenceManager.TouchFeedback = touchVisualFeedbackCheckBox.Checked;
                    mPreferenceManager.BeepWhenTouch = beepWhenTouchCheckBox.Checked;
                    mPreferenceManager.WakeLock = wakelockCheckBox.Checked;
                    mPreferenceManager.ViewOnlyEnabled = viewOnlyCheckBox.Checked;

                    // Reset public warning dialog
                    if (viewOnlyBefore && !mPreferenceManager.ViewOnlyEnabled)
                    {
                        mApp.WarningDialogAccepted = false;
                    }

                    // Rebuilds the bar so the view-only indicator appears or disappears with the
                    // new setting.
                    mContext.RefreshFakeActionBar();
                }).Create();
        }

        /// <summary>
        /// Runs before every show of a managed dialog: the add fields get a blank name and address
        /// and the default port, the edit fields get the long-pressed favorite, and the settings
        /// checkboxes mirror current preferences.
        /// </summary>
        protected override void OnPrepareDialog(int id, Dialog dialog)
        {
            switch (id)
            {
                case CONNECTION_ADD_ENTRY_DIALOG:
                    addNameEditText.Text = null;
                    addAddresseEditText.Text = null;
                    addPortEditText.Text = DEFAULT_PORT.ToString();
                    break;
                case CONNECTION_EDIT_ENTRY_DIALOG:
                    // Cell position p reads favorite p-1, so a press on the third cell (position
                    // 2) edits the second favorite.
                    editNameEditText.Text = favoriteAdapter[mLongPressFavoriteItemPosition].DeviceName;
                    editAddresseEditText.Text = favoriteAdapter[mLongPressFavoriteItemPosition].HostString;
                    editPortEditText.Text = favoriteAdapter[mLongPressFavoriteItemPosition].RemoteDisplayPort.ToString();
                    break;
                case SETTINGS_DIALOG:
                    showDiagnosisCheckBox.Checked = mPreferenceManager.ShowDiagnosis;
                    touchVisualFeedbackCheckBox.Checked = mPreferenceManager.TouchFeedback;
                    beepWhenTouchCheckBox.Checked = mPreferenceManager.BeepWhenTouch;
                    wakelockCheckBox.Checked = mPreferenceManager.WakeLock;
                    viewOnlyCheckBox.Checked = mPreferenceManager.ViewOnlyEnabled;
                    break;
            }
        }

        /// <summary>
        /// Protocol callback for a completed connection, moved to the UI thread. This activity
        /// stops listening before the remote view starts, and the remote view is only opened when a
        /// progress dialog exists.
        /// </summary>
        public void OnConnect()
        {
            RunOnUiThread(() =>
            {
                mApp.GeniusProtocol.RemoveProtocolListener(this);

                if (progressDialog != null)
                {
                    progressDialog.Dismiss();
                    // start RemoteViewActivity from different thread because cannot be called from network thread
                    Intent intent = new Intent(this, typeof(RemoteViewActivity));
                    StartActivityForResult(intent, 101); // any number
                }
            });
        }

        /// <summary>
        /// Frames are not drawn on this screen; only connection state matters here.
        /// </summary>
        public void OnFrame(byte[] frameData)
        {
        }

        /// <summary>
        /// Stops and destroys the protocol on the calling thread first, then reports on the UI
        /// thread only when a progress dialog exists. A new-version error opens the update dialog;
        /// each listed error maps to its own message.
        /// </summary>
        public void OnError(ProtocolError error, bool willThreadTerminate)
        {
            mApp.StopGeniusProtocol(this);
            mApp.DestroyGeniusProtocol();
            RunOnUiThread(() =>
            {
                if (progressDialog != null)
                {
                    progressDialog.Dismiss();
                    if (error == ProtocolError.NewVersionAvailable)
                    {
                        buildUpdateDialog();
                        showUpdateDialog();
                    }
                    else
                    {
                        string message = null;
                        switch (error)
                        {
                            case ProtocolError.Timeout: message = GetString(Resource.String.connection_after_timeout);
                                break;
                            case ProtocolError.IncorrectCredentials: message = GetString(Resource.String.incorrect_credentials);
                                break;
                            case ProtocolError.InsufficientRights: message = GetString(Resource.String.insufficient_rights);
                                break;
                            case ProtocolError.DisabledByUser: message = GetString(Resource.String.disabled_remote_access);
                                break;
                            case ProtocolError.MaximumConnectionsExceeded: message = GetString(Resource.String.max_connections);
                                break;
                            case ProtocolError.AirPlusConnected: message = GetString(Resource.String.airplus_connected);
                                break;
                            case ProtocolError.InvalidProtocolVersionNumber: message = GetString(Resource.String.invalid_protocol_version);
                                break;
                            case ProtocolError.ConnectionError: message = GetString(Resource.String.connection_error);
                                break;
                            // Unlisted errors show the generic protocol error text followed by the
                            // enum value's name.
                            default: message = GetString(Resource.String.protocol_error) + " " + error;
                                break;
                        }
                        Toast.MakeText(mContext, message, ToastLength.Short).Show();
                    }
                }
            });
        }

        /// <summary>
        /// Builds the warning dialog once; later calls return at once. The button handlers read
        /// mWarningDialogAddress and mWarningDialogPort at click time, not these parameters, so
        /// ShowWarningDialog must set those fields before showing.
        /// </summary>
        public void GenerateWarningDialog(String address, ushort port = RemoteApplication.DEFAULT_PORT, bool isChecked = false)
        {
            if (mWarningDialog == null)
            {
                mWarningDialog = new Dialog(mContext, Resource.Style.Theme_NoTitle);
                mWarningDialog.SetContentView(Resource.Layout.warning);
                Button okButton = (Button)mWarningDialog.FindViewById(Resource.Id.WarningOkButton);
                Button cancelButton = (Button)mWarningDialog.FindViewById(Resource.Id.WarningCancelButton);
                Button viewOnlyButton = (Button)mWarningDialog.FindViewById(Resource.Id.WarningViewOnlyButton);
                okButton.Click += (object sender, EventArgs e) => { WarningOkButtonOnClick(null, mWarningDialogAddress, mWarningDialogPort); };
                cancelButton.Click += (object sender, EventArgs e) => { WarningCancelButtonOnClick(null); };
                viewOnlyButton.Click += (object sender, EventArgs e) => { WarningViewOnlyButtonOnClick(null, mWarningDialogAddress, mWarningDialogPort); };
                CheckBox checkBox = (CheckBox)mWarningDialog.FindViewById(Resource.Id.checkbox_warning_checkbox);
                // The OK button is enabled only while the checkbox is ticked, and the checked
                // state is mirrored for saving.
                checkBox.Click += delegate(object sender, EventArgs e)
                {
                    okButton.Enabled = checkBox.Checked;
                    mIsCheckboxChecked = checkBox.Checked;
                };
            }
        }

        /// <summary>
        /// If the dialog is already on screen nothing changes, so the first request's address and
        /// port stay. Otherwise checkbox and OK state are reset from isChecked and the target and
        /// flags are stored for OnSaveInstanceState.
        /// </summary>
        public void ShowWarningDialog(String address, ushort port = RemoteApplication.DEFAULT_PORT, bool isChecked = false)
        {
            GenerateWarningDialog(address, port, isChecked);

            if (!mWarningDialog.IsShowing)
            {
                CheckBox checkBox = (CheckBox)mWarningDialog.FindViewById(Resource.Id.checkbox_warning_checkbox);
                checkBox.Checked = isChecked;
                Button okButton = (Button)mWarningDialog.FindViewById(Resource.Id.WarningOkButton);
                okButton.Enabled = checkBox.Checked;
                mIsWarningDialogShowing = true;
                mIsCheckboxChecked = isChecked;
                mWarningDialogAddress = address;
                mWarningDialogPort = port;
                mWarningDialog.Show();
            }
        }

        /// <summary>
        /// Clears the stored state even when the dialog was not showing, so OnResume will not
        /// reopen it.
        /// </summary>
        public void DismissWarningDialog()
        {
            if (mWarningDialog != null
                    && mWarningDialog.IsShowing)
                mWarningDialog.Dismiss();
            mIsWarningDialogShowing = false;
            mIsCheckboxChecked = false;
            mWarningDialogAddress = null;
            mWarningDialogPort = 0;
        }

        /// <summary>
        /// Builds the privacy dialog once; its OK button goes through
        /// DismissIXVIVANDataPrivacyDialog.
        /// </summary>
        public void GenerateIXVIVANDataPrivacyDialog()
        {
            if (mIXVIVANDataPrivacyDialog == null)
            {
                mIXVIVANDataPrivacyDialog = new Dialog(mContext, Resource.Style.Theme_NoTitle);
                mIXVIVANDataPrivacyDialog.SetContentView(Resource.Layout.ixvivan_data_privacy);
                Button okButton = (Button)mIXVIVANDataPrivacyDialog.FindViewById(Resource.Id.WarningOkButton);
                okButton.Click += (object sender, EventArgs e) => { DismissIXVIVANDataPrivacyDialog(); };
            }
        }

        /// <summary>
        /// Does not show the dialog a second time while it is already visible.
        /// </summary>
        public void ShowIXVIVANDataPrivacyDialog()
        {
            GenerateIXVIVANDataPrivacyDialog();

            if (!mIXVIVANDataPrivacyDialog.IsShowing)
            {
                mIsIXVIVANDataPrivacyDialogShowing = true;
                mIXVIVANDataPrivacyDialog.Show();
            }
        }

        /// <summary>
        /// AgreePrivacy is set only when the dialog was showing, which is the case when its OK
        /// button is pressed; the flag is cleared in either case.
        /// </summary>
        public void DismissIXVIVANDataPrivacyDialog()
        {
            if (mIXVIVANDataPrivacyDialog != null && mIXVIVANDataPrivacyDialog.IsShowing)
            {
                mPreferenceManager.AgreePrivacy = true;
                mIXVIVANDataPrivacyDialog.Dismiss();
            }
            mIsIXVIVANDataPrivacyDialogShowing = false;
        }

        /// <summary>
        /// Dismiss listener for the login dialog: whichever way the dialog closes, the connection
        /// progress dialog is dismissed and the login dialog is destroyed so a fresh one is built
        /// next time.
        /// </summary>
        private class LoginOnDismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener
        {
            private DiscoveryActivity mSelfActivity;
            private bool mCancelLogin;

            public LoginOnDismissListener(DiscoveryActivity selfActivity, bool cancelLogin)
            {
                mSelfActivity = selfActivity;
                mCancelLogin = cancelLogin;
            }

            public void OnDismiss(IDialogInterface i)
            {
                this.mSelfActivity.progressDialog.Dismiss();
                this.mSelfActivity.destroyLoginDialog();
            }
        }

        /// <summary>
        /// Alert dialog whose Back key finishes the activity while privacy has not been agreed and
        /// acts normally once it has; when its context is not this activity, Back does nothing.
        /// </summary>
        private class IXVIVANPrivacyDialog : AlertDialog
        {
            private Context context;

            public IXVIVANPrivacyDialog(Context context) : base(context)
            {
                this.context = context;
            }

            public override void OnBackPressed()
            {
                DiscoveryActivity activity = context as DiscoveryActivity;
                if (activity != null)
                {
                    if (!activity.mPreferenceManager.AgreePrivacy)
                        activity.Finish();
                    else
                        base.OnBackPressed();
                }
            }
        }

        /// <summary>
        /// Inflates new credential fields and a new alert, assigns loginDialog itself and returns
        /// it. OK sends the typed username and password through the protocol, Cancel asks the
        /// protocol to cancel the login; a default dismiss listener covers closing by Back or
        /// otherwise.
        /// </summary>
        public AlertDialog generateLoginDialog()
        {
            LayoutInflater lInflater = LayoutInflater.From(mContext);
            View layout = lInflater.Inflate(Resource.Layout.login_dialog, null);
            editText_username = layout.FindViewById<EditText>(Resource.Id.username);
            editText_password = layout.FindViewById<EditText>(Resource.Id.password);

            loginDialog = new AlertDialog.Builder(mContext).Create();
            loginDialog.SetTitle(Resource.String.login);
            loginDialog.SetView(layout);
            loginDialog.SetIcon(Android.Resource.Drawable.IcDialogDialer);
            loginDialog.SetButton(mContext.GetString(Android.Resource.String.Ok), (sender, e) =>
            {
                mApp.GeniusProtocol.Login(editText_username.Text, editText_password.Text);
                // Each button installs a fresh listener before the alert closes after the click,
                // so the dismissal runs the listener with the matching flag.
                loginDialog.SetOnDismissListener(new LoginOnDismissListener(mContext, false));
            });
            loginDialog.SetButton2(mContext.GetString(Android.Resource.String.Cancel), (sender, e) =>
            {
                mApp.GeniusProtocol.CancelLogin();
                loginDialog.SetOnDismissListener(new LoginOnDismissListener(mContext, true));
            });
            loginDialog.SetOnDismissListener(new LoginOnDismissListener(mContext, true));
            return loginDialog;
        }

        /// <summary>
        /// Cancel is tried first; Dismiss is the fallback while it is still showing. Setting the
        /// field to null makes OnLoginRequired build a new dialog.
        /// </summary>
        public void destroyLoginDialog()
        {
            if (loginDialog != null)
            {
                if (loginDialog.IsShowing)
                    loginDialog.Cancel();
                if (loginDialog.IsShowing)
                    loginDialog.Dismiss();
                loginDialog = null;
            }
        }

        /// <summary>
        /// Connects only if the checkbox is ticked. The accepted flag is set before StartConnection
        /// so that call passes the warning check instead of reopening the dialog.
        /// DismissWarningDialog clears the stored address and port, which is why the target arrives
        /// as parameters evaluated before the dismiss.
        /// </summary>
        public void WarningOkButtonOnClick(View view, String address, ushort port)
        {
            CheckBox checkBox = (CheckBox)mWarningDialog.FindViewById(Resource.Id.checkbox_warning_checkbox);
            if (checkBox.Checked)
            {
                mApp.WarningDialogAccepted = true;
                DismissWarningDialog();
                StartConnection(address, port);
            }
        }

        public void WarningCancelButtonOnClick(View view)
        {
            DismissWarningDialog();
        }

        /// <summary>
        /// Turns view-only on in the preferences, which also lets StartConnection skip the warning
        /// check, then rebuilds the action bar so the indicator appears.
        /// </summary>
        public void WarningViewOnlyButtonOnClick(View view, String address, ushort port)
        {
            mPreferenceManager.ViewOnlyEnabled = true;
            RefreshFakeActionBar();
            DismissWarningDialog();
            StartConnection(address, port);
        }

        /// <summary>
        /// Protocol callback asking for credentials; the dialog is shown on the UI thread and
        /// rebuilt if it was destroyed.
        /// </summary>
        public void OnLoginRequired()
        {
            RunOnUiThread(() =>
            {
                // Dialog hasn't been created yet
                if (loginDialog == null)
                {
                    loginDialog = generateLoginDialog();
                }
                this.loginDialog.Show();
            });
        }

        /// <summary>
        /// Reuses the alert if it exists but resets title, message and buttons each time; the
        /// message format inserts the app name. OK opens the market details page for this package
        /// and No dismisses. It also shows the dialog; showUpdateDialog only shows it when it is
        /// not already visible.
        /// </summary>
        public void buildUpdateDialog()
        {
            if (mUpdateDialog == null)
                mUpdateDialog = new AlertDialog.Builder(this).Create();
            mUpdateDialog.SetTitle(GetString(Resource.String.update_available));
            mUpdateDialog.SetMessage(string.Format(GetString(Resource.String.update_available_body), GetString(Resource.String.app_name)));
            mUpdateDialog.SetCanceledOnTouchOutside(false);

            mUpdateDialog.SetButton(GetString(Android.Resource.String.Ok), (sender, e) =>
            {
                Intent intent = new Intent(Intent.ActionView);
                intent.SetData(Android.Net.Uri.Parse("market://details?id=" + PackageName));
                StartActivity(intent);
            });

            mUpdateDialog.SetButton2(GetString(Android.Resource.String.No), (sender, e) =>
            {
                dismissUpdateDialog();
            });

            mUpdateDialog.SetIcon(Android.Resource.Drawable.IcDialogAlert);
            mUpdateDialog.Show();
        }

        public void showUpdateDialog()
        {
            if (this.mUpdateDialog != null && !mUpdateDialog.IsShowing)
                mUpdateDialog.Show();
        }

        public void dismissUpdateDialog()
        {
            if (this.mUpdateDialog != null && mUpdateDialog.IsShowing)
                mUpdateDialog.Dismiss();
        }

        /// <summary>
        /// Saves the warning dialog state and the accepted flag so they survive recreation of the
        /// activity. The port is stored as an int, which holds every ushort value.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle SavedInstanceState)
        {
            base.OnSaveInstanceState(SavedInstanceState);
            SavedInstanceState.PutBoolean("IsWarningDialogShowing", mIsWarningDialogShowing);
            SavedInstanceState.PutBoolean("IsCheckboxChecked", mIsCheckboxChecked);
            SavedInstanceState.PutString("WarningDialogAddress", mWarningDialogAddress);
            SavedInstanceState.PutInt("WarningDialogPort", mWarningDialogPort);
            SavedInstanceState.PutBoolean("WarningDialogAccepted", mApp.WarningDialogAccepted);
        }

        /// <summary>
        /// Runs after OnCreate, so the restored accepted flag overrides the false set there;
        /// OnResume then reopens the warning if it was showing. A missing port key yields 0.
        /// </summary>
        protected override void OnRestoreInstanceState(Bundle SavedInstanceState)
        {
            base.OnRestoreInstanceState(SavedInstanceState);
            mIsWarningDialogShowing = SavedInstanceState.GetBoolean("IsWarningDialogShowing", false);
            mIsCheckboxChecked = SavedInstanceState.GetBoolean("IsCheckboxChecked", false);
            mWarningDialogAddress = SavedInstanceState.GetString("WarningDialogAddress");
            mWarningDialogPort = (ushort)SavedInstanceState.GetInt("WarningDialogPort", 0);
            mApp.WarningDialogAccepted = SavedInstanceState.GetBoolean("WarningDialogAccepted", false);
        }

        /// <summary>
        /// Subscribes the four handlers for as long as the activity is in the foreground and
        /// refreshes the nearby grid at once.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            mDiscoveryManager.DiscoveryComplete += discoveryComplete;
            mDiscoveryManager.DiscoveryListUpdate += discoveryUpdate;
            nearbyAdapter.NotifyDataSetChanged(); // panels that answered before the handler was added
            mFavoriteManager.FavoriteListUpdate += favoriteUpdate;
            mThumbnailManager.ThumbnailUpdated += thumbnailUpdate;

            // Reopens a warning that was on screen before the pause or recreation, with its
            // address, port and checkbox state.
            if (mIsWarningDialogShowing)
            {
                ShowWarningDialog(mWarningDialogAddress, mWarningDialogPort, mIsCheckboxChecked);
            }
        }

        /// <summary>
        /// Stops the scan and thumbnail refresh and unsubscribes the same delegate instances
        /// OnResume added, so the managers stop calling into a paused activity.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            nearbyAdapter.StopDiscovery();
            mThumbnailManager.StopUpdates();
            mDiscoveryManager.DiscoveryComplete -= discoveryComplete;
            mDiscoveryManager.DiscoveryListUpdate -= discoveryUpdate;
            mFavoriteManager.FavoriteListUpdate -= favoriteUpdate;
            mThumbnailManager.ThumbnailUpdated -= thumbnailUpdate;
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        /// <summary>
        /// Closes any open progress and login dialogs, then tears down the shared protocol,
        /// including an attempt still in progress.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (progressDialog != null)
            {
                progressDialog.Dismiss();
            }
            if (loginDialog != null)
            {
                destroyLoginDialog();
            }
            mApp.StopGeniusProtocol(this);
            mApp.DestroyGeniusProtocol();
        }

        /// <summary>
        /// Shows a copied list of favorites behind a leading add cell, so Count is favorites + 1
        /// and position p maps to list index p-1. The list is re-read from the manager only in
        /// NotifyDataSetChanged.
        /// </summary>
        public class FavoriteAdapter : BaseAdapter<AirApplication>
        {
            private readonly DiscoveryActivity mActivity;
            private readonly AirFavoritesManager mFavoriteManager;
            private List<AirApplication> favList;

            public FavoriteAdapter(DiscoveryActivity a)
            {
                this.mActivity = a;
                this.mFavoriteManager = AirFavoritesManager.Instance;
                // Cast and ToList build a separate list, so later manager changes show up only
                // after NotifyDataSetChanged takes a new snapshot.
                this.favList = mFavoriteManager.GetSnapshot().Cast<AirApplication>().ToList();
                refreshTextViewVisibility();
            }

            /// <summary>
            /// The empty-list text is hidden when at least one favorite exists; the add cell is not
            /// counted.
            /// </summary>
            private void refreshTextViewVisibility()
            {
                // Hide when there are favorites to render
                if (favList.Count > 0)
                    mActivity.favoriteEmptyTextView.Visibility = ViewStates.Gone;
                // Display when favorites are empty
                else
                    mActivity.favoriteEmptyTextView.Visibility = ViewStates.Visible;
            }

            public override int Count
            {
                get
                {
                    // One extra cell for the add button: 3 favorites give 4 cells, none gives 1.
                    return this.favList.Count + 1;
                }
            }

            /// <summary>
            /// Callers must pass positions from 1 up; position 0 would index -1 and throw.
            /// </summary>
            public override AirApplication this[int position]
            {
                get
                {
                    // For favorites adapter, we need to add entry belonging to "Add to favorites" button to the first cell
                    return favList[position - 1];
                }
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Button and item cells share one recycling pool, so the tag stored under
            /// listview_discovery_list_title_1 tells them apart: item views carry it, the button
            /// view does not. A recycled view of the wrong kind is replaced by a new inflation.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // For favorites adapter, we need to add entry belonging to "Add to favorites" button to the first cell
                if (position == 0)
                {
                    if (convertView == null
                            || convertView.GetTag(Resource.Id.listview_discovery_list_title_1) != null)
                    {
                        convertView = mActivity.LayoutInflater.Inflate(Resource.Layout.discovery_list_item_button, parent, false);
                        TextView deviceDescriptionLabelView = convertView.FindViewById<TextView>(Resource.Id.listview_discovery_list_title_1);
                        deviceDescriptionLabelView.SetText(Resource.String.add_entry);
                        ImageView thumbnailImageView = convertView.FindViewById<ImageView>(Resource.Id.listview_discovery_list_thumbnail);
                        thumbnailImageView.SetImageResource(Resource.Drawable.star_unpressed);
                    }
                    return convertView;
                }
                else
                {
                    TextView deviceDescriptionLabelView;
                    TextView deviceConnectionLabelView;
                    ImageView thumbnailImageView;
                    if (convertView == null
                            || convertView.GetTag(Resource.Id.listview_discovery_list_title_1) == null)
                    {
                        convertView = mActivity.LayoutInflater.Inflate(Resource.Layout.discovery_list_item_custom, parent, false);
                        deviceDescriptionLabelView = convertView.FindViewById<TextView>(Resource.Id.listview_discovery_list_title_1);
                        // The three child views are cached as tags so a recycled item view skips
                        // the FindViewById lookups.
                        convertView.SetTag(Resource.Id.listview_discovery_list_title_1, deviceDescriptionLabelView);
                        deviceConnectionLabelView = convertView.FindViewById<TextView>(Resource.Id.listview_discovery_list_title_2);
                        convertView.SetTag(Resource.Id.listview_discovery_list_title_2, deviceConnectionLabelView);
                        thumbnailImageView = convertView.FindViewById<ImageView>(Resource.Id.listview_discovery_list_thumbnail);
                        convertView.SetTag(Resource.Id.listview_discovery_list_thumbnail, thumbnailImageView);
                    }
                    else
                    {
                        deviceDescriptionLabelView = (TextView)convertView.GetTag(Resource.Id.listview_discovery_list_title_1);
                        deviceConnectionLabelView = (TextView)convertView.GetTag(Resource.Id.listview_discovery_list_title_2);
                        thumbnailImageView = (ImageView)convertView.GetTag(Resource.Id.listview_discovery_list_thumbnail);
                    }

                    AirApplication aa = this[position];
                    deviceDescriptionLabelView.Text = aa.DeviceName;
                    deviceConnectionLabelView.Text = String.Format("{0} ({1})", aa.HostString, aa.RemoteDisplayPort);

                    // Falls back to the default device image when the thumbnail manager has no
                    // bitmap for this entry.
                    Bitmap bmp = mActivity.mThumbnailManager.GetThumbnail(this[position]);
                    if (bmp == null)
                    {
                        thumbnailImageView.SetImageResource(Resource.Drawable.mobile_thumbnail);
                    }
                    else
                    {
                        thumbnailImageView.SetImageBitmap(bmp);
                    }

                    return convertView;
                }
            }

            /// <summary>
            /// Takes a fresh snapshot before notifying the grid, so the grid reads Count and items
            /// from the new list, then updates the empty-list text.
            /// </summary>
            public override void NotifyDataSetChanged()
            {
                favList = mFavoriteManager.GetSnapshot().Cast<AirApplication>().ToList();
                base.NotifyDataSetChanged();
                refreshTextViewVisibility();
            }

            /// <summary>
            /// Refreshes the whole grid when any favorite matches the application whose thumbnail
            /// changed, and returns whether one did so the caller can try the nearby grid.
            /// </summary>
            internal bool CheckUpdate(RemoteApplication ra)
            {
                if (favList.Find(item => item.Matches(ra)) != null)
                {
                    NotifyDataSetChanged();
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Same cell scheme as the favorites adapter, with a scan button at position 0. It also
        /// owns the scanning state and shows the action bar spinner while a scan runs.
        /// </summary>
        public class NearbyAdapter : BaseAdapter<AirApplication>
        {
            private readonly DiscoveryActivity mActivity;
            private readonly DiscoveryManager mDiscoveryManager;
            
            private List<AirApplication> mApplicationServerList;

            private readonly ActionBar mFakeActionBar;
            /// <summary>
            /// True between StartDiscovery and StopDiscovery; guards both, so a second start does
            /// not begin another scan and a second stop does nothing.
            /// </summary>
            private bool isPopulating = false;

            public NearbyAdapter(DiscoveryActivity a)
            {
                Log.Debug(TAG, "NearbyAdapter constructor");
                this.mActivity = a;
                this.mFakeActionBar = a.fakeActionBar;
                this.mDiscoveryManager = AirDiscoveryManager.Instance;
                this.mApplicationServerList = mDiscoveryManager.GetSnapshot().Cast<AirApplication>().ToList();
            }

            /// <summary>
            /// With results the instructions are hidden; with none, the text says a scan is running
            /// or that nothing was found, depending on isPopulating.
            /// </summary>
            private void refreshTextViewVisibility()
            {
                // Hide nearbyAdapter instructions if there is at least one result
                if (mApplicationServerList.Count > 0)
                {
                    mActivity.nearbyEmptyTextView.Visibility = ViewStates.Gone;
                }
                // Render nearbyAdapter instructions if there are no results
                else
                {
                    // Vary instructions depending on application state using isPopulating boolean
                    if (isPopulating)
                        mActivity.nearbyEmptyTextView.SetText(Resource.String.nearby_list_populating_title);
                    else
                        mActivity.nearbyEmptyTextView.SetText(Resource.String.nearby_list_empty_title);
                    mActivity.nearbyEmptyTextView.Visibility = ViewStates.Visible;
                }
            }

            /// <summary>
            /// The thumbnail refresh list is reset and seeded with the current favorites before
            /// discovery starts.
            /// </summary>
            public void StartDiscovery()
            {
                if (!isPopulating)
                {
                    isPopulating = true;
                    mFakeActionBar.SetProgressBarVisibility(ViewStates.Visible);
                    mActivity.mThumbnailManager.ResetRefreshList();
                    mActivity.mThumbnailManager.AddToRefreshList(AirFavoritesManager.Instance.GetSnapshot());
                    mDiscoveryManager.StartDiscovery();
                }
            }

            /// <summary>
            /// Clears the flag before refreshing the text so the empty-list message switches from
            /// the scanning text to the nothing-found text.
            /// </summary>
            public void StopDiscovery()
            {
                if (isPopulating)
                {
                    isPopulating = false;
                    mDiscoveryManager.StopDiscovery();
                    mFakeActionBar.SetProgressBarVisibility(ViewStates.Gone);
                    refreshTextViewVisibility(); // Only used to update user on progress, does not need to update when clicked "Add to Favorites"
                }
            }

            public override int Count
            {
                get
                {
                    // One extra cell for the scan button: 2 discovered servers give 3 cells.
                    return mApplicationServerList.Count + 1;
                }
            }

            /// <summary>
            /// Callers must pass positions from 1 up; position 0 would index -1 and throw.
            /// </summary>
            public override AirApplication this[int position]
            {
                get
                {
                    // The first cell holds the "Nearby Scan" button
                    return mApplicationServerList[position - 1];
                }
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            /// <summary>
            /// Uses the same tag test as the favorites adapter to keep the scan button and item
            /// views apart when views are recycled.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // For nearbys adapter, we need to add entry belonging to "Nearby Scan" button to the first cell
                if (position == 0)
                {
                    if (convertView == null
                            || convertView.GetTag(Resource.Id.listview_discovery_list_title_1) != null)
                    {
                        convertView = mActivity.LayoutInflater.Inflate(Resource.Layout.discovery_list_item_button, parent, false);
                        TextView deviceDescriptionLabelView = convertView.FindViewById<TextView>(Resource.Id.listview_discovery_list_title_1);
                        deviceDescriptionLabelView.SetText(Resource.String.nearby_scan_title);
                        ImageView thumbnailImageView = convertView.FindViewById<ImageView>(Resource.Id.listview_discovery_list_thumbnail);
                        thumbnailImageView.SetImageResource(Resource.Drawable.favorites_nearby_refresh);
                    }
                    return convertView;
                }
                else
                {
                    TextView deviceDescriptionLabelView;
                    TextView deviceConnectionLabelView;
                    ImageView thumbnailImageView;
                    if (convertView == null
                            || convertView.GetTag(Resource.Id.listview_discovery_list_title_1) == null)
                    {
                        convertView = mActivity.LayoutInflater.Inflate(Resource.Layout.discovery_list_item_custom, parent, false);
                        deviceDescriptionLabelView = convertView.FindViewById<TextView>(Resource.Id.listview_discovery_list_title_1);
                        convertView.SetTag(Resource.Id.listview_discovery_list_title_1, deviceDescriptionLabelView);
                        deviceConnectionLabelView = convertView.FindViewById<TextView>(Resource.Id.listview_discovery_list_title_2);
                        convertView.SetTag(Resource.Id.listview_discovery_list_title_2, deviceConnectionLabelView);
                        thumbnailImageView = convertView.FindViewById<ImageView>(Resource.Id.listview_discovery_list_thumbnail);
                        convertView.SetTag(Resource.Id.listview_discovery_list_thumbnail, thumbnailImageView);
                    }
                    else
                    {
                        deviceDescriptionLabelView = (TextView)convertView.GetTag(Resource.Id.listview_discovery_list_title_1);
                        deviceConnectionLabelView = (TextView)convertView.GetTag(Resource.Id.listview_discovery_list_title_2);
                        thumbnailImageView = (ImageView)convertView.GetTag(Resource.Id.listview_discovery_list_thumbnail);
                    }

                    AirApplication aa = this[position];
                    deviceDescriptionLabelView.Text = aa.DeviceName;
                    deviceConnectionLabelView.Text = String.Format("{0} ({1})", aa.HostString, aa.RemoteDisplayPort);
                    
                    // Falls back to the default device image when the thumbnail manager has no
                    // bitmap for this server.
                    Bitmap bmp = mActivity.mThumbnailManager.GetThumbnail(this[position]);

                    if (bmp == null)
                    {
                        thumbnailImageView.SetImageResource(Resource.Drawable.mobile_thumbnail);
                    }
                    else
                    {
                        thumbnailImageView.SetImageBitmap(bmp);
                    }

                    return convertView;
                }
            }

            /// <summary>
            /// Takes a new discovery snapshot, notifies the grid, then updates the empty-list text
            /// from the new count.
            /// </summary>
            public override void NotifyDataSetChanged()
            {
                mApplicationServerList = mDiscoveryManager.GetSnapshot().Cast<AirApplication>().ToList();
                base.NotifyDataSetChanged();
                refreshTextViewVisibility();
            }

            /// <summary>
            /// Refreshes the grid only when a discovered server matches the application whose
            /// thumbnail changed, returning whether one did.
            /// </summary>
            internal bool CheckUpdate(RemoteApplication ra)
            {
                if (mApplicationServerList.Find(item => item.Matches(ra)) != null)
                {
                    NotifyDataSetChanged();
                    return true;
                }
                else
                    return false;
            }
        }
    }
}
