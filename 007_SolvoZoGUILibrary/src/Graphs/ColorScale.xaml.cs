/*
 * Builds a vertical legend. On load, it paints a pseudo-color gradient and a gray gradient into
 * two brushes, and IsGrayScale switches which brush fills rectScale and recolors the labels.
 * SetScale rounds a value range outward to tens, shows the ends in the labels and draws a gray
 * line at each inner multiple of ten into imgScale. A size change redraws from the stored range.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace SolvoZo.GUILibrary.Graphs
{
  public partial class ColorScale : UserControl
  {
    /// <summary>
    /// These hold the range ends after rounding. Both start at zero, so a resize before the first
    /// SetScale call clears imgScale.
    /// </summary>
    private double top;
    private double bottom;
    private ImageBrush imgbColorScale, imgbGrayScale;
    private bool isGrayScale;

    private delegate void IsGrayScaleChangedEventHandler();
    private event IsGrayScaleChangedEventHandler IsGrayScaleChanged;

    public ColorScale()
    {
      InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      unsafe
      {
        WriteableBitmap writeableBitmap = new WriteableBitmap(64, 64, 96, 96, PixelFormats.Bgr24, null);
        writeableBitmap.Lock();
        byte* bptr = (byte*)writeableBitmap.BackBuffer.ToPointer();
        // Bgr24 stores three bytes per pixel in B, G, R order. Rows are addressed through
        // BackBufferStride in case rows are padded beyond 64 × 3 bytes.
        int stride = writeableBitmap.BackBufferStride;

        for ( int i = 0; i < 64; i++ )
        {
          for ( int j = 0; j < 64; j++ )
          {
            // Pixels are numbered row by row from 0 to 4095, so k runs from 0 at the first pixel
            // to exactly 1 at the last.
            double k = ((double)(i * 64 + j) / 4095);
            Color color = PseudoColor(k, false);

            *(bptr + (i * stride) + (j * 3) + 0) = color.B;
            *(bptr + (i * stride) + (j * 3) + 1) = color.G;
            *(bptr + (i * stride) + (j * 3) + 2) = color.R;
          }
        }
        // The back buffer is written only between Lock and Unlock. The dirty rect tells WPF to
        // refresh the whole image.
        writeableBitmap.AddDirtyRect(new Int32Rect(0, 0, 64, 64));
        writeableBitmap.Unlock();
        imgbColorScale = new ImageBrush(writeableBitmap);

        writeableBitmap = new WriteableBitmap(64, 64, 96, 96, PixelFormats.Bgr24, null);
        writeableBitmap.Lock();
        bptr = (byte*)writeableBitmap.BackBuffer.ToPointer();
        stride = writeableBitmap.BackBufferStride;

        for ( int i = 0; i < 64; i++ )
        {
          for ( int j = 0; j < 64; j++ )
          {
            double k = ((double)(i * 64 + j) / 4095);
            Color color = PseudoColor(k, true);

            *(bptr + (i * stride) + (j * 3) + 0) = color.B;
            *(bptr + (i * stride) + (j * 3) + 1) = color.G;
            *(bptr + (i * stride) + (j * 3) + 2) = color.R;
          }
        }
        writeableBitmap.AddDirtyRect(new Int32Rect(0, 0, 64, 64));
        writeableBitmap.Unlock();
        imgbGrayScale = new ImageBrush(writeableBitmap);
      }

      // isGrayScale starts false, so this raises no event unless it was set true earlier. That is
      // why the fill is also set directly below. Any earlier true setting is reset here.
      IsGrayScaleChanged += ColorScale_IsGrayScaleChanged;
      IsGrayScale = false;
      rectScale.Fill = imgbColorScale;
    }


    public bool IsGrayScale
    {
      get
      {
        return isGrayScale;
      }
      set
      {
        if (isGrayScale != value)
        {
          isGrayScale = value;
          InvokeIsGrayScaleChanged();
        }
      }
    }


    private void InvokeIsGrayScaleChanged()
    {
      if (IsGrayScaleChanged != null) IsGrayScaleChanged();
    }


    private void ColorScale_IsGrayScaleChanged()
    {
      if (IsGrayScale)
      {
        rectScale.Fill = imgbGrayScale;
        lblTop.Foreground = Brushes.White;
        lblBottom.Foreground = Brushes.Black;
      }
      else
      {
        rectScale.Fill = imgbColorScale;
        lblTop.Foreground = Brushes.White;
        lblBottom.Foreground = Brushes.White;
      }
    }


    /// <summary>
    /// k is clamped to [0, 1]. Gray runs from white at 0 to black at 1. The color ramp passes blue,
    /// cyan, green, yellow and red in four quarter-wide bands. For example, k = 0.375 gives b =
    /// 0.5, so the color is (0, 255, 127) after truncation.
    /// </summary>
    private Color PseudoColor(double k, bool grayScale)
    {
      if (k < 0.0) k = 0.0;
      if (k > 1.0) k = 1.0;

      if (grayScale)
      {
        byte levelOfGray = (byte)((1.0 - k) * 255);

        return Color.FromRgb(levelOfGray, levelOfGray, levelOfGray);
      }
      else
      {
        double
          r = 0.0, g = 0.0, b = 0.0;

        if (k < 0.25)
        {
          r = 0.0;
          g = 4.0 * k;
          b = 1.0;
        }
        else if (k < 0.5)
        {
          r = 0.0;
          g = 1.0;
          b = 1.0 - 4.0 * (k - 0.25);
        }
        else if (k < 0.75)
        {
          r = 4.0 * (k - 0.5);
          g = 1.0;
          b = 0.0;
        }
        else
        {
          r = 1.0;
          g = 1.0 - 4.0 * (k - 0.75);
          b = 0.0;
        }

        byte
          red = (byte)(r * 255),
          green = (byte)(g * 255),
          blue = (byte)(b * 255);

        return Color.FromRgb(red, green, blue);
      }
    }
    

    public void SetScale(double pTop, double pBottom)
    {
      // When both ends are zero, the grid is removed and the labels keep their old text.
      if (pTop == 0 && pBottom == 0) { imgScale.Source = null; return; }

      // For example, SetScale(37, -12) gives top 40 and bottom -20. With ActualHeight 120, scale
      // is 2, so lines are drawn at values -10 to 30 (y = 100 down to 20). Equal ends leave delta
      // 0, and the loop then draws no line.
      top = ((int)Math.Ceiling(pTop / 10)) * 10;
      bottom = ((int)Math.Floor(pBottom / 10)) * 10;

      lblTop.Text = Math.Round(top, 0).ToString();
      lblBottom.Text = Math.Round(bottom, 0).ToString();

      double
        delta = top - bottom,
        scale = ActualHeight / delta;

      Pen pen = new Pen(Brushes.DimGray, 1.0);
      pen.Freeze();

      DrawingGroup drawingGroup = new DrawingGroup();
      using (DrawingContext drawingContext = drawingGroup.Open())
      {
        for (int v = ((int)bottom + 10); v <= ((int)top - 10); v += 10)
        {
          double
            y = ((top - v) * scale);

          drawingContext.DrawLine(pen, new Point(1.0 , y), new Point(ActualWidth - 2.0, y));
        }
      }

      DrawingImage drawingImage = new DrawingImage(drawingGroup);

      imgScale.Source = drawingImage;
    }


    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      SetScale(top, bottom);
    }
  }
}
