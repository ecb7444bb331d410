// ZAMIENNIK (stub) kontrolki WPF CartesianChart z LiveCharts2 (pakiet LiveChartsCore.SkiaSharpView.WPF
// nie jest tu serwowany). Rysowanie przekazuje do SKCartesianChart z serwowanego pakietu
// LiveChartsCore.SkiaSharpView: wykres jest rysowany w rozmiarze kontrolki do obrazu, który kontrolka
// pokazuje, a kliknięcie lewym przyciskiem zgłasza DataPointerDown z punktami znalezionymi w tym miejscu.
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    /// <summary>
    /// Unlike the LiveCharts2 WPF control, with its animations, tooltips and zooming, this stub
    /// redraws the chart as one static PNG per render, and Series, XAxes and YAxes are plain
    /// properties, so XAML bindings cannot target them.
    /// </summary>
    public class CartesianChart : FrameworkElement
    {
        private readonly SKCartesianChart _wykres = new SKCartesianChart();

        public IEnumerable<ISeries> Series
        {
            get { return _wykres.Series; }
            set { _wykres.Series = value; InvalidateVisual(); }
        }

        public IEnumerable<ICartesianAxis> XAxes
        {
            get { return _wykres.XAxes; }
            set { _wykres.XAxes = value; InvalidateVisual(); }
        }

        public IEnumerable<ICartesianAxis> YAxes
        {
            get { return _wykres.YAxes; }
            set { _wykres.YAxes = value; InvalidateVisual(); }
        }

        /// <summary>Kliknięcie punktów danych wykresu.</summary>
        public event ChartPointsHandler DataPointerDown;

        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            int szerokosc = (int)RenderSize.Width, wysokosc = (int)RenderSize.Height;
            if (szerokosc < 1 || wysokosc < 1) return;
            _wykres.Width = szerokosc;
            _wykres.Height = wysokosc;
            BitmapImage obraz = new BitmapImage();
            using (SKImage rysunek = _wykres.GetImage())
            using (SKData png = rysunek.Encode(SKEncodedImageFormat.Png, 100))
            {
                obraz.BeginInit();
                obraz.CacheOption = BitmapCacheOption.OnLoad;
                obraz.StreamSource = new MemoryStream(png.ToArray());
                obraz.EndInit();
            }
            dc.DrawImage(obraz, new Rect(RenderSize));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point p = e.GetPosition(this);
            DataPointerDown?.Invoke(_wykres, _wykres.GetPointsAt(new LvcPointD(p.X, p.Y)));
        }
    }
}
