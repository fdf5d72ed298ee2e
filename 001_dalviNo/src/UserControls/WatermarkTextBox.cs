using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace dalviNo.UserControls
{
    /// <summary>
    /// A text box that shows a hint (Watermark) in grey while it is empty. With SelectAll set, the
    /// focus attached properties (CustomProps, FocusExtension) select its whole text when they
    /// focus it, so typing replaces it.
    /// </summary>
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(nameof(Watermark), typeof(string), typeof(WatermarkTextBox),
            new PropertyMetadata(string.Empty, (d, e) => ((WatermarkTextBox)d).m_adorner?.InvalidateVisual()));
        public static readonly DependencyProperty SelectAllProperty = DependencyProperty.Register(nameof(SelectAll), typeof(bool), typeof(WatermarkTextBox),
            new PropertyMetadata(false));

        private WatermarkAdorner? m_adorner;

        public string Watermark
        {
            get => (string)GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        public new bool SelectAll
        {
            get => (bool)GetValue(SelectAllProperty);
            set => SetValue(SelectAllProperty, value);
        }

        public WatermarkTextBox()
        {
            Loaded += (s, e) =>
            {
                AdornerLayer? layer = AdornerLayer.GetAdornerLayer(this);
                if (layer != null && m_adorner == null)
                {
                    m_adorner = new WatermarkAdorner(this);
                    layer.Add(m_adorner);
                }
            };
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            m_adorner?.InvalidateVisual();
        }

        /// <summary>
        /// Draws the watermark over the empty text box, where its text would start.
        /// </summary>
        private sealed class WatermarkAdorner : Adorner
        {
            private readonly WatermarkTextBox m_textBox;

            public WatermarkAdorner(WatermarkTextBox textBox) : base(textBox)
            {
                m_textBox = textBox;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                if (!string.IsNullOrEmpty(m_textBox.Text) || string.IsNullOrEmpty(m_textBox.Watermark))
                {
                    return;
                }

                var text = new FormattedText(m_textBox.Watermark, CultureInfo.CurrentCulture, m_textBox.FlowDirection,
                    new Typeface(m_textBox.FontFamily, m_textBox.FontStyle, m_textBox.FontWeight, m_textBox.FontStretch),
                    m_textBox.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(m_textBox).PixelsPerDip)
                {
                    MaxTextWidth = System.Math.Max(1, m_textBox.ActualWidth - m_textBox.Padding.Left - m_textBox.Padding.Right - 4),
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis
                };

                double top = (m_textBox.ActualHeight - text.Height) / 2;
                drawingContext.DrawText(text, new Point(m_textBox.BorderThickness.Left + m_textBox.Padding.Left + 2, top));
            }
        }
    }
}
