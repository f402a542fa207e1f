using Android.Views;

namespace MonoDroid.ActionBarSample
{
	/// <summary>
	/// An action bar item that supplies its icon drawable and handles the tap.
	/// </summary>
	public interface IActionBarAction
	{
		int GetDrawable();
		void PerformAction(View view);
	}
}
