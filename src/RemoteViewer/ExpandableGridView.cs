using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace RemoteViewer
{
    /// <summary>
    /// A grid that takes the height of all its items instead of scrolling, so it can sit inside a
    /// ScrollView.
    /// </summary>
    public class ExpandableGridView : GridView
    {
        public ExpandableGridView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Offers a very large height with AtMost, so the grid measures itself with every row.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int expandSpec = MeasureSpec.MakeMeasureSpec(int.MaxValue >> 2, MeasureSpecMode.AtMost);
            base.OnMeasure(widthMeasureSpec, expandSpec);
        }
    }
}
