using System;
using Android.Content;
using Android.Views;

namespace MonoDroid.ActionBarSample
{
	/// <summary>
	/// An action bar item made of a drawable, an optional text and an optional action. Without an
	/// action, a tap does nothing.
	/// </summary>
	public class ActionBarAction : IActionBarAction
	{
		private readonly int mDrawable;
		private readonly string mText;
		private readonly Action<View> mAction;

		public ActionBarAction(Context context, int drawable, string text, Action<View> action)
		{
			mDrawable = drawable;
			mText = text;
			mAction = action;
		}

		/// <summary>
		/// The text shown under the icon, or null for an icon alone.
		/// </summary>
		public string Text
		{
			get { return mText; }
		}

		public int GetDrawable()
		{
			return mDrawable;
		}

		public void PerformAction(View view)
		{
			if (mAction != null)
				mAction(view);
		}
	}
}
