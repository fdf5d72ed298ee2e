/*
 * Lays out children left to right in rows. It starts a new row when the next child would overflow
 * the available width, and places each row flush left, centered or flush right. MeasureOverride
 * and ArrangeOverride run the same row-breaking walk over the children's desired sizes. The first
 * adds row widths and heights into the panel size, and the second hands each finished row's index
 * range to ArrangeLine. A child wider than the available width gets a row to itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace dalviNo.UserControls
{
    public class AlignableWrapPanel : Panel
    {
        public HorizontalAlignment HorizontalContentAlignment
        {
            get => (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty);
            set => SetValue(HorizontalContentAlignmentProperty, value);
        }
        /// <summary>
        /// AffectsArrange means changing the alignment only shifts children within rows without a
        /// new measure; the default is Left, and Left and Stretch both pack rows from the left
        /// edge.
        /// </summary>
        public static readonly DependencyProperty HorizontalContentAlignmentProperty =
           DependencyProperty.Register(nameof(HorizontalContentAlignment), typeof(HorizontalAlignment),
               typeof(AlignableWrapPanel), new FrameworkPropertyMetadata(default(HorizontalAlignment), FrameworkPropertyMetadataOptions.AffectsArrange));

        protected override Size MeasureOverride(Size constraint)
        {
            Size curLineSize = new Size();
            Size panelSize = new Size();
            UIElementCollection children = InternalChildren;
            for (int i = 0; i < children.Count; i++)
            {
                UIElement child = children[i];

                // Flow passes its own constraint to children
                child.Measure(constraint);

                Size sz = child.DesiredSize;

                // The test is strictly greater, so a row that exactly fills the width keeps the
                // child: with width 300 and children 100, 150, 100, the row grows to 250, then 350
                // > 300 starts a new row; an infinite width never wraps.
                if (curLineSize.Width + sz.Width > constraint.Width) //need to switch to another line
                {
                    panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
                    panelSize.Height += curLineSize.Height;

                     curLineSize = sz;

                    if (sz.Width > constraint.Width)// if the element is wider then the constraint - give it a separate line                
                    {
                        panelSize.Width = Math.Max(sz.Width, panelSize.Width);
                        panelSize.Height += sz.Height;
                        curLineSize = new Size();
                    }
                }
                else //continue to accumulate a line
                {
                    curLineSize.Width += sz.Width;
                    curLineSize.Height = Math.Max(sz.Height, curLineSize.Height);
                }
            }

            // the last line size, if any
            panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
            // Adds the height of the unfinished last row; with no children both sizes stay zero.
            panelSize.Height += curLineSize.Height;

            return panelSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            int firstInLine = 0;
            Size curLineSize = new Size();
            double accumulatedV = 0;

            UIElementCollection children = InternalChildren;

            for (int i = 0; i < children.Count; i++)
            {
                UIElement child = children[i];
                Size sz = child.DesiredSize;
                double sizeV = sz.Height;

                // Row breaks are recomputed against the final width, so they can differ from
                // MeasureOverride's when that width differs from the measure constraint; if the
                // very first child overflows, the flushed range is empty and nothing is placed.
                if (curLineSize.Width + sz.Width > arrangeBounds.Width) //need to switch to another line
                {
                    ArrangeLine(accumulatedV, curLineSize, arrangeBounds.Width, firstInLine, i);

                    accumulatedV += curLineSize.Height;
                    curLineSize = sz;

                    if (sz.Width > arrangeBounds.Width) //the element is wider then the constraint - give it a separate line
                    {
                        //switch to next line which only contain one element
                        ArrangeLine(accumulatedV, sz, arrangeBounds.Width, i, i + 1);

                        accumulatedV += sizeV;
                        curLineSize = new Size();
                        firstInLine = i + 1;
                    }
                    else
                    {
                        firstInLine = i;
                    }
                }
                else //continue to accumulate a line
                {
                    curLineSize.Width += sz.Width;
                    curLineSize.Height = Math.Max(sizeV, curLineSize.Height);
                }
            }

            // firstInLine equals the count only when the last child was an oversized one already
            // placed on its own row.
            if (firstInLine < children.Count)//arrange the leftover line
            {
                ArrangeLine(accumulatedV, curLineSize, arrangeBounds.Width, firstInLine, children.Count);
            }

            return arrangeBounds;
        }

        private void ArrangeLine(double y, Size lineSize, double boundsWidth, int start, int end)
        {
            double accumulatedWidth = 0;

            if (HorizontalContentAlignment == HorizontalAlignment.Center)
            {
                // Spare width is split evenly: bounds 300 and row width 200 give an offset of 50,
                // while a lone child of width 400 gets -50 and overhangs both edges.
                accumulatedWidth = (boundsWidth - lineSize.Width) / 2;
            }
            else if (HorizontalContentAlignment == HorizontalAlignment.Right)
            {
                accumulatedWidth = boundsWidth - lineSize.Width;
            }

            UIElementCollection children = InternalChildren;
            for (int i = start; i < end; i++)
            {
                UIElement child = children[i];
                // Each child gets its own desired width but the full row height, so shorter
                // children sit within that height.
                child.Arrange(new Rect(accumulatedWidth, y, child.DesiredSize.Width, lineSize.Height));
                accumulatedWidth += child.DesiredSize.Width;
            }
        }
    }
}
