/*
 * Builds web requests with HTTP keep-alive turned off and a per-client timeout, which defaults to
 * 10000 milliseconds.
 */
using System;
using System.Net;

namespace HMI
{
	[System.ComponentModel.DesignerCategory("")]
	public class NoKeepAliveWebClient : WebClient
	{
		private int mTimeout;

		protected override WebRequest GetWebRequest(Uri address)
		{ 
			var request = base.GetWebRequest(address);
			if (request is HttpWebRequest) 
			{
				((HttpWebRequest)request).KeepAlive = false;
			}
			// Read at each request, so a Timeout change affects later requests only.
			request.Timeout = mTimeout;
			return request; 
		}

		public int Timeout 
		{
			get
			{
				return mTimeout;
			}

			set
			{
				mTimeout = value;
			}
		}

		public NoKeepAliveWebClient() : this(10000)
		{
		}

		public NoKeepAliveWebClient(int timeout)
		{
			mTimeout = timeout;
		}
	}
}
