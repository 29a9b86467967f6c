/*
 * Reads the capture date and camera make and model from an image's EXIF tags via System.Drawing; a
 * new instance holds defaults, and Extract overwrites them with whatever tags it finds.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace SolvoZo.Goldfish.Data
{
    public class ExifData
    {
        /// <summary>
        /// Keeps DateTime's default, year 1, when no date tag is read.
        /// </summary>
        private DateTime creationTime;
        private string cameraManufacturer;
        private string cameraModel;

        /// <summary>
        /// Gets the time when an image was created.
        /// </summary>
        public DateTime CreationTime { get { return creationTime; } }

        /// <summary>
        /// Gets the camera make and model that created an image.
        /// </summary>
        public string Camera { get { return cameraManufacturer + " " + cameraModel; } }

        public ExifData()
        {
            this.creationTime = new DateTime();
            this.cameraManufacturer = "Unknown";
            this.cameraModel = "Unknown";
        }

        public static ExifData Extract(string filename)
        {
            var data = new ExifData();

#pragma warning disable CA1416
            var fromFile = new Bitmap(filename);

            var pi = fromFile.PropertyItems;

            var encoding = new ASCIIEncoding();
            foreach (var item in pi)
            {
                if (item.Id == 0x132) // file date
                {
                    // EXIF text ends in NUL bytes, which would make ParseExact throw
                    // FormatException if left in.
                    var value = encoding.GetString(item.Value).TrimEnd('\0');
                    data.creationTime = DateTime.ParseExact(value, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                    // Leaving the loop here means a make or model tag after the date tag is never
                    // read and stays Unknown.
                    break;
                }
                else if (item.Id == 0x010F) // camera manufacturer
                {
                    var value = encoding.GetString(item.Value).TrimEnd('\0');
                    data.cameraManufacturer = value;
                }
                else if (item.Id == 0x0110) // camera model
                {
                    var value = encoding.GetString(item.Value).TrimEnd('\0');
                    data.cameraModel = value;
                }
            }
            fromFile.Dispose();
#pragma warning restore CA1416

            return data;
        }
    }
}
