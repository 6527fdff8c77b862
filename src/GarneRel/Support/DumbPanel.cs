/*
 * Panel that lays all its children over one another: each child is measured with the full
 * available size and arranged across the whole final rectangle.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zalmerix.Support
{
	/// <remark>ToggleButton.CommandをWindow上に置いて、短絡評価を回避する目的で使ってる程度の代物です。
	/// 	<para> 横幅いっぱいにContentを詰めます。</para>
	/// </remark>
	internal class DumbPanel : Panel
	{
		protected override Size ArrangeOverride(Size finalSize)
		{
			foreach (UIElement c in InternalChildren)
			{
				c.Arrange(new Rect(finalSize));
			}
			return finalSize;
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			Size totalSize = new Size();
			foreach (UIElement c in InternalChildren)
			{
				c.Measure(availableSize);
				Size s = c.DesiredSize;
				// Width and height are maximized separately: for example, children of 40x10 and
				// 20x30 give 40x30.
				if (totalSize.Width < s.Width) { totalSize.Width = s.Width; }
				if (totalSize.Height < s.Height) { totalSize.Height = s.Height; }
			}
			return totalSize;
		}
	}
}
