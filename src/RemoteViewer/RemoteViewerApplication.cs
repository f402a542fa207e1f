/*
 * Android application object that keeps a static reference to itself, links the favorites and
 * discovery singletons to each other, and owns one shared GeniusProtocol. CreateGeniusProtocol
 * must run before StartGeniusProtocol or StopGeniusProtocol, which do nothing while no protocol
 * exists. Communication starts once however many listeners are added. DestroyGeniusProtocol clears
 * the protocol so that a later create builds a new one.
 */
using System;

using Android.App;
using Java.IO;
using HMI.Utils;
using RemoteViewer.Protocol;

namespace RemoteViewer
{
	[Application(
		 Icon				="@drawable/mobile_icon_ixvivan",
		 Theme				="@android:style/Theme.NoTitleBar.Fullscreen",
		 Enabled			=true
		 )]
	public class RemoteViewerApplication : Application
	{
		/// <summary>
		/// Stays null until OnCreate runs.
		/// </summary>
		public static RemoteViewerApplication Instance = null;
		public AirFavoritesManager	favoriteManager;
		public AirPreferenceManager	preferenceManager;
		public AirDiscoveryManager	discoveryManager;
		private int	preferredWidth;
		private int preferredHeight;
		public int PreferredWidth
		{
			get { return preferredWidth; }
			set { preferredWidth = value; }
		}

		public int PreferredHeight
		{
			get { return preferredHeight; }
			set { preferredHeight = value; }
		}

		private GeniusProtocol	geniusProtocol;

		public bool WarningDialogAccepted = false;

		public RemoteViewerApplication(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public GeniusProtocol GeniusProtocol
		{
			get { return geniusProtocol; }
			private set { geniusProtocol = value; }
		}

		private bool isGeniusProtocolStarted = false;

		public override void OnCreate()
		{
			Instance					= this;
			favoriteManager				= AirFavoritesManager.Instance;
			discoveryManager			= AirDiscoveryManager.Instance;
			// Each manager gets a reference to the other, so both must come from the singletons
			// first.
			favoriteManager.Discovery	= discoveryManager;
			discoveryManager.Favorites	= favoriteManager;
			preferenceManager			= AirPreferenceManager.Instance;
			WarningDialogAccepted		= false;
		}

		public void CreateGeniusProtocol(string hostAddress, int port)
		{
			// Only the first call builds a protocol; later calls with another host or port are
			// ignored until DestroyGeniusProtocol.
			if (GeniusProtocol == null)
			{
				int requestTimeout = 5000;
				// Puts the larger side in the width, so a preferred 720x1280 becomes 1280x720, and
				// the swapped values stay in the properties.
				if (PreferredHeight > PreferredWidth)
				{
					int tempWidth = PreferredHeight;
					PreferredHeight = PreferredWidth;
					PreferredWidth = tempWidth;
				}

				GeniusProtocol = new GeniusProtocol(null, 0, 1000, 5000) {
					RequestTimeoutMS	= requestTimeout,
					HostAddress			= hostAddress,
					Port				= port,
					PreferredWidth		= PreferredWidth,
					PreferredHeight		= PreferredHeight
				};
				}
		}

		public void StartGeniusProtocol(IProtocolListener listenerToAdd)
		{
			if (GeniusProtocol != null)
			{
				GeniusProtocol.AddProtocolListener(listenerToAdd);

				// The flag keeps a second listener from starting communication again.
				if (!isGeniusProtocolStarted)
				{
					isGeniusProtocolStarted = true;
					GeniusProtocol.StartCommunication();
				}
			}
		}

		public void StopGeniusProtocol(IProtocolListener listenerToRemove)
		{
			if (GeniusProtocol != null)
			{
				GeniusProtocol.RemoveProtocolListener(listenerToRemove);
				// Communication stops on the first removal after starting, even if other listeners
				// are still added.
				if (isGeniusProtocolStarted)
				{
					GeniusProtocol.StopCommunication();
					isGeniusProtocolStarted = false;
				}
			}
		}

		/// <summary>
		/// The started flag is reset too, so a protocol created later is started by
		/// StartGeniusProtocol.
		/// </summary>
		public void DestroyGeniusProtocol()
		{
			if (GeniusProtocol != null)
			{
				GeniusProtocol.StopCommunication();
				GeniusProtocol.AbortConnection();
				GeniusProtocol = null;
				isGeniusProtocolStarted = false;
			}
		}
	}
}
