using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using RemoteViewer;

namespace MonoDroid.ActionBarSample
{
	/// <summary>
	/// An action bar drawn as a plain view: a home logo, a title, a progress indicator and a row
	/// of actions, each an icon with an optional text below it.
	/// </summary>
	public class ActionBar : RelativeLayout
	{
		private ImageView mHomeLogo;
		private TextView mTitleView;
		private ProgressBar mProgress;
		private LinearLayout mActionsView;
		private IActionBarAction mHomeAction;

		public ActionBar(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			LayoutInflater.From(context).Inflate(Resource.Layout.ActionBar, this, true);
			mHomeLogo = FindViewById<ImageView>(Resource.Id.actionbar_home_logo);
			mTitleView = FindViewById<TextView>(Resource.Id.actionbar_title);
			mProgress = FindViewById<ProgressBar>(Resource.Id.actionbar_progress);
			mActionsView = FindViewById<LinearLayout>(Resource.Id.actionbar_actions);
			// One handler for the life of the bar, so setting the home action again does not
			// stack handlers.
			mHomeLogo.Click += (sender, e) =>
			{
				if (mHomeAction != null)
					mHomeAction.PerformAction(mHomeLogo);
			};
		}

		public void SetTitle(int resId)
		{
			mTitleView.SetText(resId);
		}

		/// <summary>
		/// Shows the home logo with the action's drawable. A tap on the logo performs the action.
		/// </summary>
		public void SetHomeAction(IActionBarAction action)
		{
			mHomeAction = action;
			mHomeLogo.SetImageResource(action.GetDrawable());
			mHomeLogo.Visibility = ViewStates.Visible;
		}

		/// <summary>
		/// Appends an item after the existing ones. Its text is shown only when the action has
		/// one, and a tap on the item performs the action.
		/// </summary>
		public void AddAction(IActionBarAction action)
		{
			View view = LayoutInflater.From(Context).Inflate(Resource.Layout.ActionBar_Item_With_Text, mActionsView, false);
			ImageView image = view.FindViewById<ImageView>(Resource.Id.actionbar_item);
			TextView text = view.FindViewById<TextView>(Resource.Id.actionbar_item_text);
			image.SetImageResource(action.GetDrawable());
			ActionBarAction textAction = action as ActionBarAction;
			if (textAction != null && !String.IsNullOrEmpty(textAction.Text))
			{
				text.Text = textAction.Text;
				text.Visibility = ViewStates.Visible;
			}
			else
			{
				text.Visibility = ViewStates.Gone;
			}
			// The icon takes its own taps; a tap on the text reaches the item's outer view.
			image.Click += (sender, e) => action.PerformAction(image);
			view.Click += (sender, e) => action.PerformAction(view);
			mActionsView.AddView(view);
		}

		public void RemoveAllActions()
		{
			mActionsView.RemoveAllViews();
		}

		public void SetProgressBarVisibility(ViewStates visibility)
		{
			mProgress.Visibility = visibility;
		}
	}
}
