/*
 * Tracks remote applications reported by a DiscoveryClient, whose callbacks reach abstract
 * handlers that subclasses implement, and keeps favorites in a list persisted to a binary file.
 * When FavoritesManager adds a new favorite or removes one, it saves and raises its update event.
 * It then calls its Discovery, if set, which moves the matching entry between visibleList and
 * nonVisibleList and raises its own update event.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace HMI.Utils
{
	public abstract class DiscoveryManager
	{
		// PROPERTIES

		private FavoritesManager _favMgr;

		public FavoritesManager Favorites
		{
			get{ return _favMgr; }
			set{ _favMgr = value; }
		}

		#region DiscoveryListUpdate event

		// NOTE: we are essentially duplicating the functionality of the standard event
		// 	to avoid the overhead in Xamarin due to the fact that we expect this
		// 	to be invoked very often.

		private Action _discoveryListUpdate = delegate {};

		/// <summary>
		/// Custom accessors make subscribing and unsubscribing take eventMutex, the same lock held
		/// while handlers run.
		/// </summary>
		public event Action DiscoveryListUpdate
		{
			add
			{
				lock( eventMutex )
				{
					_discoveryListUpdate += value;
				}
			}

			remove
			{
				lock( eventMutex )
				{
					_discoveryListUpdate -= value;
				}
			}
		}

		#endregion

		// FIELDS

		private Action<DiscoveryState> _discoveryComplete = delegate {};

		public event Action<DiscoveryState> DiscoveryComplete
		{
			add
			{
				lock( eventMutex )
				{
					_discoveryComplete += value;
				}
			}

			remove
			{
				lock( eventMutex )
				{
					_discoveryComplete -= value;
				}
			}
		}

		/// <summary>
		/// Holds discovered entries that are not favorites; GetSnapshot copies this list only.
		/// </summary>
		protected List<RemoteApplication> visibleList = new List<RemoteApplication>();
		protected List<RemoteApplication> nonVisibleList = new List<RemoteApplication>();

		protected DiscoveryClient client = new DiscoveryClient();

		/// <summary>
		/// eventMutex guards the handler delegates and dataMutex guards the two lists; list moves
		/// raise the update event while holding dataMutex, so handlers run under both locks.
		/// </summary>
		protected readonly object eventMutex = new object();
		protected readonly object dataMutex = new object();

		// METHODS

		public abstract void StartDiscovery();
		public abstract void StopDiscovery();

		protected abstract void HandleDiscoveryEvent( RemoteApplication ra );
		protected abstract void HandleDiscoveryClientComplete( DiscoveryState state );

		/// <summary>
		/// Wiring is done in the base constructor, so every subclass receives found servers and
		/// completion through the two abstract handlers.
		/// </summary>
		public DiscoveryManager()
		{
			client.ServerFound += ( RemoteApplication ra ) => {
				HandleDiscoveryEvent( ra );
			};

			client.DiscoveryComplete += ( object s, DiscoveryCompleteEventArgs e ) => {
				HandleDiscoveryClientComplete( e.State );
			};
		}

		/// <summary>
		/// Handlers run synchronously while eventMutex is held, so another thread subscribing or
		/// unsubscribing waits until they return.
		/// </summary>
		protected virtual void OnDiscoveryComplete( DiscoveryState state )
		{
			lock( eventMutex )
			{
				if (_discoveryComplete != null)
					_discoveryComplete(state);
			}
		}

		protected void OnDiscoveryListUpdate()
		{
			lock( eventMutex )
			{
				if (_discoveryListUpdate != null)
					_discoveryListUpdate();

			}
		}

		/// <summary>
		/// for those who don't want to deal with notifications...
		/// </summary>
		/// <returns></returns>
		public List<RemoteApplication> GetSnapshot()
		{
			lock( dataMutex )
			{
				// A shallow copy: callers may iterate it without locking, but the entries are the
				// objects the manager holds.
				return new List<RemoteApplication>( visibleList );
			}
		}

		public virtual void RemoveFromFavorites( RemoteApplication ra )
		{
			lock( dataMutex )
			{
				// Looks up by RemoteApplication.Matches rather than by reference, and only the
				// first match moves; with no match nothing changes and no event fires.
				var index = nonVisibleList.FindIndex(item => ra.Matches (item));
				if( index >= 0 )
				{
					var app = nonVisibleList[index];
					nonVisibleList.RemoveAt( index );
					app.RemoveUserInfo();
					visibleList.Add( app );

					OnDiscoveryListUpdate();
				}
			}
		}

		public virtual void AddToFavorites( RemoteApplication ra )
		{
			lock( dataMutex )
			{
				var index = visibleList.FindIndex(item => ra.Matches (item));
				if( index >= 0 )
				{
					var app = visibleList[index];
					visibleList.RemoveAt( index );
					nonVisibleList.Add( app );

					OnDiscoveryListUpdate();
				}
			}
		}
	}

	public abstract class FavoritesManager
	{
		// ------------------------------------------------------------------
		//		VARIABLES
		// ------------------------------------------------------------------

		protected static readonly string favFilePath = Util.GetPrivateApplicationFolder() + "/favorite.bin";
		/// <summary>
		/// A field initializer, so each instance reads the favorites file when constructed; a
		/// missing or unreadable file yields an empty list.
		/// </summary>
		protected List<RemoteApplication> favoriteList = Load();

		protected readonly object eventMutex = new object();

		private DiscoveryManager _dsvMgr;

		// ------------------------------------------------------------------
		//		PROPERTIES
		// ------------------------------------------------------------------

		public DiscoveryManager Discovery
		{
			get{ return _dsvMgr; }
			set{ _dsvMgr = value; }
		}

		// ------------------------------------------------------------------
		//		EVENTS
		// ------------------------------------------------------------------

		#region FavoriteListUpdate event

		// NOTE: we are essentially duplicating the functionality of the standard event
		// 	to avoid the overhead in Xamarin due to the fact that we expect this
		// 	to be invoked very often

		private Action _favoriteListUpdate = delegate {};

		public event Action FavoriteListUpdate
		{
			add
			{
				lock( eventMutex )
				{
					_favoriteListUpdate += value;
				}
			}

			remove
			{
				lock(eventMutex)
				{
					_favoriteListUpdate -= value;
				}
			}
		}

		#endregion

		// ------------------------------------------------------------------
		//		EVENT HANDLING
		// ------------------------------------------------------------------
		public void OnFavoriteListUpdate()
		{
			// Writes the whole list to disk on each update, before any handler is invoked.
			this.Save();

			lock( eventMutex )
			{
				if (_favoriteListUpdate != null)
					_favoriteListUpdate();
			}
		}

		// ------------------------------------------------------------------
		//		METHODS
		// ------------------------------------------------------------------

		// should be called from OnFavoriteUpdate before handling hits
		protected void Save()
		{
			// Locks on the list itself, as AddOrUpdate, GetSnapshot and RemoveFromFavorites do, so
			// those methods cannot change it mid-write.
			lock( favoriteList )
			{
				try
				{
					using( var io = File.Create( favFilePath ) )
					{
						var binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
						binFormatter.Serialize( io, favoriteList);
						io.Close();                        
					}
				}
				catch( Exception e )
				{
					Trace.Debug( "Save favorites fail: " + e.Message );
				}
			}
		}

		private static List<RemoteApplication> Load()
		{
			List<RemoteApplication> list = null;
			if( File.Exists( favFilePath ) )
			{
				try
				{
					using( var instream = File.OpenRead( favFilePath ) )
					{
						var binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
						binFormatter.Binder = new StoredTypesBinder( typeof(List<RemoteApplication>) );
						list = binFormatter.Deserialize( instream ) as List<RemoteApplication>;

						instream.Close();
					}
				}
				catch( Exception e )
				{
					Trace.Debug( "Load favorites fail: " + e.Message );
				}
			}

			// A missing file, a failed read, or content that is not a List<RemoteApplication> all
			// end in an empty list.
			if( list == null )
				list = new List<RemoteApplication>();
			return list;
		}

		/// <summary>
		/// Adds app and returns true when no stored entry Matches it. Otherwise it refreshes the
		/// matching entry's discovery info from app and returns false; the list is still saved and
		/// the event still fires, but Discovery is not told.
		/// </summary>
		protected bool AddOrUpdate( RemoteApplication app )
		{
			var addedToNative = false;

			lock( favoriteList )
			{
				var index = favoriteList.FindIndex(item => app.Matches (item));
				if( index == -1 )
				{
					favoriteList.Add( app );
					addedToNative = true;
				}
				else
				{
					favoriteList[ index ].CopyDiscoveryInfo( app );
				}
			}

			this.OnFavoriteListUpdate();

			// Only a newly added favorite is moved out of the discovery manager's visible list.
			if( addedToNative && Discovery != null )
				Discovery.AddToFavorites( app );
			
			return addedToNative;
		}

		/// <summary>
		/// for those who don't like to deal with notifications
		/// </summary>
		/// <returns></returns>
		public List<RemoteApplication> GetSnapshot()
		{
			lock( favoriteList )
			{
				return new List<RemoteApplication>( favoriteList );
			}
		}

		public abstract bool HandlesDiscoveredItem( RemoteApplication ra );

		/// <summary>
		/// List.Remove finds ra by Equals, whereas the discovery side looks it up with Matches.
		/// </summary>
		public virtual void RemoveFromFavorites( RemoteApplication ra )
		{
			var removed = false;
			lock( favoriteList )
			{
				removed = favoriteList.Remove( ra );
				if( removed )
				{
					ra.RemoveUserInfo();
					// Saves and raises the event while still holding the list lock; Monitor locks
					// are reentrant, so Save taking the same lock does not block.
					this.OnFavoriteListUpdate();
				}
			}

			// Called after the lock is released, so the discovery manager takes dataMutex without
			// holding favoriteList.
			if( removed && Discovery != null )
				Discovery.RemoveFromFavorites( ra );
		}
	}
}
