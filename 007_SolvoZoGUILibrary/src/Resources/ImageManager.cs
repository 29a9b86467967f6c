/*
 * Resolves image names to files in an images folder beside the executable. It tries .ico first,
 * then DPI-suffixed PNG or JPG, then plain PNG or JPG, and falls back to none.png. The DPI is read
 * once in the static constructor, so every lookup uses the same suffix. Helpers load resized GDI+
 * bitmaps and fetch the shell icon for a file's type.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace SolvoZo.GUILibrary.Resources
{
  public static class ImageManager
  {
    private static readonly string IMAGE_DIR;
    private static readonly DpiScale DPI;

    /// <summary>
    /// This is the GDI call used to free the bitmap handle created in GetAssociatedIcon.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    public static extern bool DeleteObject(IntPtr hObject);

    static ImageManager()
    {
      IMAGE_DIR = System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar + "images" + Path.DirectorySeparatorChar;
      DPI = VisualTreeHelper.GetDpi(new System.Windows.Controls.Image());
    }


    public static string GetPath(string name)
    {
      string path = FindImage(name);
      if (path != null) return path;

      Console.WriteLine("ImageManager: Cannot find '" + name + "'");
      return IMAGE_DIR + "none.png";
    }


    public static bool Exists(string name)
    {
      return FindImage(name) != null;
    }


    /// <summary>
    /// Returns null for a null or empty name. For example, "tools/open" at PixelsPerDip 1.5 tries
    /// tools\open.ico, then open_x2.png, open_x2.jpg, open.png and open.jpg, in that order, all
    /// under images\tools.
    /// </summary>
    private static string FindImage(string name)
    {
      if (name != null && name.Length > 0)
      {
        name = ReplaceName(name);

        string path = IMAGE_DIR + name + ".ico";
        if (File.Exists(path)) return path;

        string scaleModifier = GetScaleModifier();

        path = IMAGE_DIR + name + scaleModifier + ".png";
        if (File.Exists(path)) return path;

        path = IMAGE_DIR + name + scaleModifier + ".jpg";
        if (File.Exists(path)) return path;

        path = IMAGE_DIR + name + ".png";
        if (File.Exists(path)) return path;

        path = IMAGE_DIR + name + ".jpg";
        if (File.Exists(path)) return path;
      }
      return null;
    }


    private static string ReplaceName(string name)
    {
      // Colons cannot appear in file names, so they become underscores. Both slash kinds map to
      // the platform separator so names may contain subfolders.
      name = name.Replace(':', '_');
      name = name.Replace('/', Path.DirectorySeparatorChar);
      name = name.Replace('\\', Path.DirectorySeparatorChar);
      return name;
    }


    public static System.Drawing.Image LoadImage(string name)
    {
      return new System.Drawing.Bitmap(GetPath(name));
    }


    public static System.Drawing.Image LoadImage(string name, System.Drawing.Size requiredSize)
    {
      System.Drawing.Image source = LoadImage(name);
      // The whole source image is stretched onto the requested size without keeping its aspect
      // ratio. The source bitmap is disposed once it has been drawn.
      System.Drawing.Bitmap result = new System.Drawing.Bitmap(requiredSize.Width, requiredSize.Height);

      System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(result);
      graphics.DrawImage(source,
        new System.Drawing.Rectangle(0, 0, result.Width, result.Height),
        new System.Drawing.Rectangle(0, 0, source.Width, source.Height),
        System.Drawing.GraphicsUnit.Pixel);
      graphics.Dispose();
      source.Dispose();

      return result;
    }


    public static ImageSource GetAssociatedIcon(string file)
    {
      try
      {
        // An empty temp file with the same name stands in for the file, so the icon comes from the
        // extension alone and the given file need not exist.
        string tempFile = Path.GetTempPath() + "TEMP_" + Path.GetFileName(file);
        File.WriteAllText(tempFile, "");

        ImageSource imageSource;
        using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(tempFile))
        {
          using (System.Drawing.Bitmap bitmap = icon.ToBitmap())
          {
            // GetHbitmap allocates a GDI object, which must be released with DeleteObject after
            // conversion to avoid leaking handles.
            IntPtr hBitmap = bitmap.GetHbitmap();
            imageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(hBitmap);
          }
        }

        File.Delete(tempFile);
        return imageSource;
      }
      catch (ArgumentException) { }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
      catch (Win32Exception) { }

      return null;
    }


    public static string GetScaleModifier()
    {
      string modifier = "";

      // Values above each threshold select the next size. PixelsPerDip 1.0 gives no suffix, 1.5
      // and 2.0 give _x2, and 2.5 gives _x3.
      if (DPI.PixelsPerDip > 3.0) modifier = "_x4";
      else if (DPI.PixelsPerDip > 2.0) modifier = "_x3";
      else if (DPI.PixelsPerDip > 1.0) modifier = "_x2";

      return modifier;
    }
  }
}
