/*
 * Stack panel in which at most one child, marked with the attached Fill property, takes the space
 * left along the stacking direction. Children before the fill child are stacked from the start
 * edge, and children after it are stacked inward from the far edge. The fill child gets the gap
 * between these two groups. Measure sums the other children first, so the fill child is measured
 * with only the remaining space. Setting Fill invalidates the parent's measure, and a second child
 * marked Fill makes measure or arrange throw.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;

namespace Zalmerix.Support
{
	internal class FillingStackPanel : Panel
	{
		public static readonly DependencyProperty FillProperty
			= DependencyProperty.RegisterAttached("Fill", typeof(Boolean), typeof(FillingStackPanel), new FrameworkPropertyMetadata(false, OnFillChanged));
		public static Boolean GetFill(DependencyObject o) { return (Boolean)o.GetValue(FillProperty); }
		public static void SetFill(DependencyObject o, Boolean value) { o.SetValue(FillProperty, value); }
		static void OnFillChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			// Only acts when the element's visual parent is this panel type; under any other
			// parent the value is stored but no new layout is requested.
			if (!(VisualTreeHelper.GetParent(o) is FillingStackPanel s)) { return; }
			s.InvalidateMeasure();
		}

		/// <summary>
		/// AffectsMeasure makes a change of Orientation trigger a new measure and arrange.
		/// </summary>
		public static readonly DependencyProperty OrientationProperty
			= DependencyProperty.Register("Orientation", typeof(Orientation), typeof(FillingStackPanel), new FrameworkPropertyMetadata(Orientation.Vertical, FrameworkPropertyMetadataOptions.AffectsMeasure));
		public Orientation Orientation
		{
			get { return (Orientation)GetValue(OrientationProperty); }
			set { SetValue(OrientationProperty, value); }
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			// いつも通りに子を並べる
			Boolean isHorizontal = Orientation == Orientation.Horizontal;
			Size offset = new Size();
			Size constraint = new Size();
			UIElement fillChild = null;
			// Holds the children after the fill child; a Stack hands them back last-first, so the
			// last child ends up against the far edge.
			Stack<UIElement> stack = new Stack<UIElement>();

			foreach (UIElement c in InternalChildren)
			{
				if (c == null) { continue; }

				// fillingの子はスタックに突っ込んどく
				if (fillChild != null)
				{
					if (GetFill(c)) { throw new Exception("Only one element can set FillingStackPanek.Fill to true."); }
					stack.Push(c);
					continue;
				}

				// 1回fill要素が来たら、それ以降のは配置方向からリバースして入れる
				if (GetFill(c))
				{
					fillChild = c;
					continue;
				}

				// 通常処理
				Size s = c.DesiredSize;
				// The child's size across the stacking direction is stretched to the full panel.
				if (isHorizontal) { s.Height = finalSize.Height; }
				else { s.Width = finalSize.Width; }
				c.Arrange(new Rect(offset.Width, offset.Height, s.Width, s.Height));
				// offset marks the start edge for the next child and ends where the fill area
				// begins.
				if (isHorizontal) { offset.Width += s.Width; }
				else { offset.Height += s.Height; }
			}

			// 末尾から配置し終えて、余っている領域のオフセットを求める
			if (isHorizontal) { constraint.Width = finalSize.Width; }
			else { constraint.Height = finalSize.Height; }
			foreach (UIElement c in stack)
			{
				Size s = c.DesiredSize;
				if (isHorizontal) { s.Height = finalSize.Height; }
				else { s.Width = finalSize.Width; }
				// constraint walks back from the far edge. For example, vertical, height 100, with
				// trailing children of 20 then 30: the 30 goes at 70 and the 20 at 50.
				if (isHorizontal) { constraint.Width -= s.Width; }
				else { constraint.Height -= s.Height; }
				c.Arrange(new Rect(constraint.Width, constraint.Height, s.Width, s.Height));
			}
			// The cross extent is restored so the fill rectangle spans the whole panel across;
			// along the stack it runs from offset to constraint, for example 25 to 50.
			if (isHorizontal) { constraint.Height = finalSize.Height; }
			else { constraint.Width = finalSize.Width; }

			// 余りの範囲をfillの子に丸投げして終わり
			fillChild?.Arrange(new Rect(offset.Width, offset.Height, constraint.Width - offset.Width, constraint.Height - offset.Height));
			return finalSize;
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			// いつも通りに子を計算する
			Boolean isHorizontal = Orientation == Orientation.Horizontal;
			Size totalSize = new Size();
			UIElement fillChild = null;

			foreach (UIElement c in InternalChildren)
			{
				// Null entries in the children collection are skipped in both passes.
				if (c == null) { continue; }

				if (GetFill(c))
				{
					// A second Fill child is rejected here during measure, before arrange runs.
					if (fillChild != null) { throw new Exception("Only one element can set FillingStackPanek.Fill to true."); }
					fillChild = c;
					continue;
				}

				// Each child is offered only what earlier children left along the stack; for
				// example, horizontal and 200 wide, after children of 50 and 70 the next one is
				// offered 80.
				c.Measure(new Size(availableSize.Width - (isHorizontal ? totalSize.Width : 0), availableSize.Height - (isHorizontal ? 0 : totalSize.Height)));
				Size s = c.DesiredSize;
				if (isHorizontal)
				{
					totalSize.Width += s.Width;
					if (totalSize.Height < s.Height) { totalSize.Height = s.Height; }
				}
				else
				{
					totalSize.Height += s.Height;
					if (totalSize.Width < s.Width) { totalSize.Width = s.Width; }
				}
				// Clamping after each child keeps the totals within the available size, so the
				// space offered to later children never drops below zero.
				if (availableSize.Width < totalSize.Width) { totalSize.Width = availableSize.Width; }
				if (availableSize.Height < totalSize.Height) { totalSize.Height = availableSize.Height; }
			}

			// fillingの子は割り当て可能な範囲をFillingStackPanelのサイズそのままに求める
			fillChild?.Measure(new Size(availableSize.Width - (isHorizontal ? totalSize.Width : 0), availableSize.Height - (isHorizontal ? 0 : totalSize.Height)));
			// The fill child's desired size is added like any other child's, so the panel can
			// report less than the available size.
			if (fillChild != null)
			{
				Size s = fillChild.DesiredSize;
				if (isHorizontal)
				{
					totalSize.Width += s.Width;
					if (totalSize.Height < s.Height) { totalSize.Height = s.Height; }
				}
				else
				{
					totalSize.Height += s.Height;
					if (totalSize.Width < s.Width) { totalSize.Width = s.Width; }
				}
				if (availableSize.Width < totalSize.Width) { totalSize.Width = availableSize.Width; }
				if (availableSize.Height < totalSize.Height) { totalSize.Height = availableSize.Height; }
			}

			return totalSize;
		}
	}
}
