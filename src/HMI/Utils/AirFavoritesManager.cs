/*
 * Keeps one shared list of AirApplication favorites and the operations that fill and change it.
 * Entries come from a JSON array saved in Android shared preferences, from discovered items, or
 * from a name, host and port typed in. HandlesDiscoveredItem lets discovery route known favorites
 * away from its visible list while refreshing the stored favorite. Edits lock the list itself,
 * then raise a favorites update and tell Discovery, when set, about each add or replace.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.Content;

namespace HMI.Utils
{
    using System.Json;


    /// <summary>
	/// Manages the persistence of the way2{} user favorites and provides application management.
	/// </summary>
	public class AirFavoritesManager : FavoritesManager
    {
        private const String PREFS_NAME = "ZallanexHMIRemoteViewer";
        private const String PREFS_JSON_KEY = "ZallanexHMIJsonV1";


        #region Singleton Implementation

        private static AirFavoritesManager instance = null;
		static private Object instanceLock = new Object ();

		public static AirFavoritesManager Instance
		{
			get {
				lock (instanceLock) {
					if (instance == null)
						instance = new AirFavoritesManager();
					return instance;
				}
			}
		}

		private AirFavoritesManager ()
        {
            // Constructor only used in Singleton, above
            this.favoriteList.RemoveAll(delegate (RemoteApplication ra) { return ra == null || (!(ra is AirApplication)); });
        }

        public void CheckSp2Favoritedata(Context context)
        {
            // Saved preferences are read only while the list is empty, so favorites already loaded
            // are never merged with them.
            if (this.favoriteList.Count == 0)
            {
                // we have no favorites loaded, try from Shared Preferences
                var prefs = context.GetSharedPreferences(PREFS_NAME, FileCreationMode.Private);
                string retrieveString = prefs.GetString(PREFS_JSON_KEY, null);
                if (retrieveString != null)
                {
                    // Each array element supplies name, address and port fields, with the port
                    // converted to ushort for the AirApplication constructor.
                    JsonArray retrieve = (JsonArray)JsonArray.Parse(retrieveString);
                    for (var j = 0; j < retrieve.Count; j++)
                    {
                        AirApplication ra = new AirApplication((string)retrieve[j]["name"], (string)retrieve[j]["address"], (ushort)retrieve[j]["port"]);
                        this.favoriteList.Add(ra);
                    }

                }
            }

        }

        #endregion // Singleton Implementation

        #region Discovery List
        public override bool HandlesDiscoveredItem(RemoteApplication ra)
        {
            bool matched = false;
            // matched prevents further calls
            // from further looking through list.

            // create a copy because passing the reference
            // is likely passing an original instance, managed 
            // by the discovery list. lock favorites first!
            AirApplication app = new AirApplication(ra);

            if (null == app) return false;

            // The search and update happen under the list lock, and the update event is raised
            // only after the lock is released.
            lock (this.favoriteList)
            {
                RemoteApplication stored = this.favoriteList.Find(item => app.Matches(item));
                if (null != stored)
                {
                    stored.CopyDiscoveryInfo(app);
                    matched = true;
                }
            }

            if (matched)
                OnFavoriteListUpdate();

            // True tells the discovery manager this item is a favorite, which sends it to its
            // non-visible list.
            return matched;
        }
        #endregion // Discovery List

        #region Favorites editing
        /// <summary>
        /// Converts a live discovery entry into a favorite entry
        /// </summary>
		public void AddDiscoveryToFavorites(AirApplication app)
		{
			// Discovery items do not have a user name.
			app.CreateUserInfo(null);
			
            // CreateUserInfo(null) fills the host string from the discovered IP, or a placeholder
            // when no IP is known, before the entry is stored.
            lock (this.favoriteList) 
            {
                this.favoriteList.Add(app);
            }

            OnFavoriteListUpdate();

            if (this.Discovery != null)
			    this.Discovery.AddToFavorites(app);
		}
        /// <summary>
        /// Create a new favorite entry
        /// </summary>
        public AddNewFavoriteResult AddNewFavorite(string name, string host, string port)
        {
            int portValue;

            // Hosts that Uri.CheckHostName cannot classify, such as an empty string, give
            // INVALID_IPADDRESS.
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
                return AddNewFavoriteResult.INVALID_IPADDRESS;

            // The port must parse as an int from 1 to 65535, so the ushort cast below cannot wrap;
            // "0", "65536" and "abc" all give INVALID_PORT.
            if (!(int.TryParse(port, out portValue)
                && portValue > 0 && portValue <= 0xFFFF))
                return AddNewFavoriteResult.INVALID_PORT;

            AirApplication temp = new AirApplication(name, host, (ushort)portValue);
            // The duplicate check and the add share one lock, so of two callers adding the same
            // host and port only the first succeeds and the second gets ALREADY_ADDED.
            lock (this.favoriteList)
            {
                RemoteApplication stored = this.favoriteList.Find(item => temp.Matches(item));
                if (null == stored)
                {
                    this.favoriteList.Add(temp);

                    if (this.Discovery != null)
                        this.Discovery.AddToFavorites(temp);

                    OnFavoriteListUpdate();

                    return AddNewFavoriteResult.OK;
                }
                else
                    return AddNewFavoriteResult.ALREADY_ADDED;
            }
        }

        /// <summary>
        /// Replaces an item with the new item -- note that the old item is always removed
        /// then the new item is always added.
        /// </summary>
        public AddNewFavoriteResult Replace(AirApplication old, AirApplication changed)
        {
            int portValue;
            if (Uri.CheckHostName(changed.HostString) == UriHostNameType.Unknown)
                return AddNewFavoriteResult.INVALID_IPADDRESS;

            // The port is turned into text and parsed back, then held to 1 through 65535, so a
            // port of 0 gives INVALID_PORT.
            if (!(int.TryParse(changed.RemoteDisplayPort.ToString (), out portValue)
                && portValue > 0 && portValue <= 0xFFFF))
                return AddNewFavoriteResult.INVALID_PORT;

            bool changedFavList = false;
            lock (this.favoriteList)
            {
                // The old entry is found by reference, not by Matches; an equal but distinct
                // object is not replaced, and the call still returns OK.
                int changedIndex = this.favoriteList.FindIndex(item => item == old); 
                if (changedIndex != -1)
                {
                    changedFavList = true;
                    this.favoriteList[changedIndex] = changed;
                }
            }

            if (changedFavList)
            {
                OnFavoriteListUpdate();

                if (this.Discovery != null)
                {
                    // Discovery drops the old entry before adding the changed one, and only when
                    // the list actually held the old entry.
                    this.Discovery.RemoveFromFavorites(old);
                    this.Discovery.AddToFavorites(changed);
                }
            }

            return AddNewFavoriteResult.OK;
        }

        #endregion
    }
}
