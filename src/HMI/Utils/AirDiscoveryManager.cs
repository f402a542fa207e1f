/*
 * Keeps one shared discovery manager that starts and stops a discovery client for a single service
 * type. Each discovered remote application is sorted into a visible list or a non-visible list,
 * both guarded by dataMutex. Favorites decides which list an item belongs to. A repeat of an item
 * already held updates the stored entry instead of being added again.
 */
using System.Collections.Generic;

namespace HMI.Utils
{
    using Android.Content;
    using Android.OS;

    public class AirDiscoveryManager : DiscoveryManager
    {
        #region Singleton Implementation
        private static AirDiscoveryManager instance = null;
        static private object instanceLock = new object();

        public static AirDiscoveryManager Instance
        {
            get
            {
                // The lock makes creation happen once even when several threads read Instance
                // together, so every caller shares the same lists and client.
                lock (instanceLock) {
                    if (instance == null)
                        instance = new AirDiscoveryManager();
                    return instance;
                }
            }
        }

        #endregion // Singleton Implementation

        #region Discovered Items Management
        Queue<RemoteApplication> discovered = new Queue<RemoteApplication>();
        #endregion  //Discovered Items Management


        // Ensure discovery is contained and controlled.
        Locktainer<int> discoveryWorkerThreads = new Locktainer<int> (0); // Provides an internal thread-safe int that counts up and down.
        /// <summary>
        /// Incremented under its own lock on each StartDiscovery, so every discovery run carries a
        /// higher number than the one before.
        /// </summary>
        Locktainer<int> discoverySequence = new Locktainer<int> (0);
        volatile bool discoveryActive = false; // Latched to true when we start discovery. Only set false when Stop is invoked.

		AirDiscoveryManager(): base()
		{
			// Constructor only used in Singleton, above
		}
     
		public override void StartDiscovery()
		{

			// Clear Lists
            lock (this.dataMutex) {
				// Cleared under dataMutex, the same lock HandleDiscoveryEvent takes, so a callback
				// arriving during the clear cannot interleave with it.
				this.visibleList.Clear();
				this.nonVisibleList.Clear();
			}
            OnDiscoveryListUpdate();

            lock (this.discoverySequence) {
                this.discoverySequence.Value++;
            }
			this.discoveryWorkerThreads.Value = 0;
			this.discoveryActive = true;
			this.client.StartDiscovery (DiscoverableServices.REMOTEVIEWER_IXVIVAN);
		}
			
		public override void StopDiscovery()
		{
            // Discovery is in process of shutting down.
            discoveryActive = false;
            client.StopDiscovery();
		}


        ///////////////////////////////////////////////////////////////////////////////////////////
        // Discovery Event Callbacks:

        # region Discovery Event Callbacks
        protected override void HandleDiscoveryEvent(RemoteApplication ra)
        {
            bool handlesItem = Favorites.HandlesDiscoveredItem(ra);

            // The incoming item is wrapped in a new AirApplication, so the lists store their own
            // object rather than the caller's reference.
            AirApplication temp = new AirApplication(ra);
            lock (this.dataMutex) {
                if (handlesItem)
                {
                    // Matches compares host string and display port, so a second event for the
                    // same host and port refreshes the stored entry in place.
                    RemoteApplication stored = this.nonVisibleList.Find(item => item.Matches(temp));
                    if (null == stored)
                        this.nonVisibleList.Add(temp);
                    else
                        stored.CopyDiscoveryInfo(temp);

                }
                else
                {
                    RemoteApplication stored = this.visibleList.Find(item => item.Matches(temp));
                    if (null == stored)
                        this.visibleList.Add(temp);
                    else
                        stored.CopyDiscoveryInfo(temp);
                }
            }

            // Only changes to the visible list raise a list update here; an item routed to the
            // non-visible list raises none.
            if (!handlesItem)
                OnDiscoveryListUpdate();
        }

        protected override void HandleDiscoveryClientComplete(DiscoveryState state)
        {
            OnDiscoveryComplete(state);
        }

        #endregion // Discovery Callbacks

    }
}
