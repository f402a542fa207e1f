using System;

namespace HMI
{
	using Android.OS;
	using Android.Content;
	using Android.App;



	[System.Serializable]
	public class AirApplication : RemoteApplication 
	{
		/// <summary>
		/// The name typed by the user goes in the user info; the HTTP port is fixed at 80.
		/// </summary>
		public AirApplication (string name, string hoststring, ushort port)
		{
			this.dInfo = new DiscoveryInfo();
			this.uInfo = new AirUserInfo();
			auInfo.enteredDeviceName = name;
			auInfo.hoststring = hoststring;
			dInfo.rport = port;
			dInfo.thumbnail = AIR_THUMBNAIL_FILENAME;
			dInfo.hport = 80;
		}

		/// <summary>
		/// Leaves the user info unset, so DeviceName returns the discovered name.
		/// </summary>
		public AirApplication(RemoteApplication ra)
		{
			base.CopyDiscoveryInfo (ra);
		}

			
		private AirUserInfo auInfo
		{
			get { return this.uInfo as AirUserInfo; }
		}

		/// <summary>
		/// A non-empty name entered by the user wins over the discovered device name.
		/// </summary>
		public override string DeviceName 
		{	
			get { 
				if (auInfo != null && auInfo.enteredDeviceName != null && auInfo.enteredDeviceName.Length > 0)
					return auInfo.enteredDeviceName;
				else 
					return dInfo.devname;
			}
		} // Air (Tablet) device name.

		/// <summary>
		/// Host and remote display port together form the identity, in line with Matches.
		/// </summary>
		public override string UniqueKey
		{
			get { return HostString + "_" + RemoteDisplayPort; }
		}

		public override bool Matches(RemoteApplication ra)
		{
			AirApplication air = ra as AirApplication;
			if (air != null)
				return air.HostString == this.HostString && air.RemoteDisplayPort == this.RemoteDisplayPort;
			else 
				return false;

		}

		#region OffScreen

		/// <summary>
		/// Discovery data from a non-Air application is ignored.
		/// </summary>
		public override void CopyDiscoveryInfo(RemoteApplication update)
		{
			if (update is AirApplication)
				base.CopyDiscoveryInfo(update);
		}

       #endregion

        #region Application

        /// <summary>
        /// Builds a new AirUserInfo that keeps any entered device name.
        /// </summary>
        internal void CreateUserInfo(string host = null)
        {
            this.uInfo = new AirUserInfo { enteredDeviceName = auInfo != null ? auInfo.enteredDeviceName : null };
            if (host != null)
                this.uInfo.hoststring = host;
            else if (this.dInfo.ip != null)
                // guess that we can use the IP, since a hostname
                // is not provided by discovery/qr-code.
                // if it is a temporary session we will guess wrong
                this.uInfo.hoststring = this.dInfo.ip + "";
            else
                this.uInfo.hoststring = "???";
        }
        #endregion

        #region Serialization

        /// <summary>
		/// The user-level Air data that is fully serialized when part of Favorites persistence
		/// </summary>
		[Serializable]
		protected class AirUserInfo : RemoteApplication.UserInfo
		{
			public string enteredDeviceName;

			public AirUserInfo () {
				// Default Constructor for deserialization
			}
		}
		#endregion // Serialization
	}
}
