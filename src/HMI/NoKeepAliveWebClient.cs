using System;
using System.Net;

namespace HMI
{
	[System.ComponentModel.DesignerCategory("")]
	public class NoKeepAliveWebClient : WebClient
	{
		private int mTimeoutCounter;

		protected override WebRequest GetWebRequest(Uri address)
		{ 
			var vReturnWebRequest = base.GetWebRequest(address);
			if (vReturnWebRequest is HttpWebRequest) 
			{
				((HttpWebRequest)vReturnWebRequest).KeepAlive = false;
			}
			vReturnWebRequest.Timeout = mTimeoutCounter;
			return vReturnWebRequest; 
		}

		public int Timeout 
		{
			get
			{
				return mTimeoutCounter;
			}

			set
			{
				mTimeoutCounter = value;
			}
		}

		public NoKeepAliveWebClient() : this(10000)
		{
		}

		public NoKeepAliveWebClient(int timeout)
		{
			mTimeoutCounter = timeout;
		}
	}
}
