using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Goldfish.Data
{
    /// <summary>
    /// Represents a place where measurements are made.
    /// </summary>
    public class Place : IComparable<Place>, IEquatable<Place>
    {
        /// <summary>
        /// Fields hold the raw values, which may be null. The getters below apply the fallbacks,
        /// while Equals and GetHashCode read the fields directly.
        /// </summary>
        private int id;
        private string name;
        private string building;
        private string site;
        private byte[] picture;
        private string notes;

        private IList<GoldfishMeasurement> measurements;

        /// <summary>
        /// Gets or sets the unique Id of this place.
        /// </summary>
        /// <remarks>
        /// Place Id's are unique over the complete system.
        /// </remarks>
        public int Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Gets or sets the user-assigned name of this place.
        /// </summary>
        public string Name { get { return name ?? Building; } set { name = value; } }

        /// <summary>
        /// Gets or sets the building of this place.
        /// </summary>
        public string Building { get { return building ?? Site; } set { building = value; } }

        /// <summary>
        /// Gets or sets the site of this place.
        /// </summary>
        public string Site { get { return site ?? ""; } set { site = value; } }

        /// <summary>
        /// Gets or sets the image associated with this place.
        /// </summary>
        public byte[] Picture { get { return picture; } set { picture = value; } }

        /// <summary>
        /// Gets or sets the location of this place.
        /// </summary>
        public GpsPosition Location { get; set; }

		/// <summary>
		/// Gets a bitmap of the stored image, or a default if no image is stored.
		/// </summary>
		public BitmapImage PictureThumbnail { get { return GetPicture(true); } }

        /// <summary>
        /// Gets a bitmap of the stored image, or a default if no image is stored.
        /// </summary>
        public BitmapImage PictureFull { get { return GetPicture(false); } }

        /// <summary>
        /// Extracts a <see cref="BitmapImage"/> from the image that is associated with this place.
        /// </summary>
        /// <param name="thumbnail">True if a small thumbnail must be returned, false otherwise.</param>
        /// <returns>A <see cref="BitmapImage"/> of the associated image.</returns>
        private BitmapImage GetPicture(bool thumbnail)
        {
            try
            {
                // A null or empty picture skips decoding and falls through to the default image.
                if (Picture != null && Picture.Length > 0)
                {
                    using (var stream = new MemoryStream(Picture))
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        // Only the width is set, so the decoder keeps the aspect ratio when it
                        // scales the thumbnail to 128 pixels wide.
                        if (thumbnail)
                            image.DecodePixelWidth = 128;
                        image.StreamSource = stream;
                        // OnLoad decodes the whole image during EndInit, so the bitmap stays
                        // usable after the using block disposes the stream.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.EndInit();

                        return image;
                    }
                }
            }
            catch (NotSupportedException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }

            // Reached when there is no picture or when the bytes could not be decoded.
            return new BitmapImage(new Uri(ImageManager.GetPath("places")));
        }

        /// <summary>
        /// Gets or sets any notes the user might have about this place.
        /// </summary>
        public string Notes { get { return notes; } set { notes = value; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="Place"/> class, without any properties.
        /// </summary>
        public Place()
        {
            this.id = 0;
            // Text fields start as empty strings rather than null, so the Name and Building
            // fallbacks only apply after a null is assigned.
            this.name = "";
            this.building = "";
            this.site = "";
            this.picture = null;
            this.notes = "";
            this.Location = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Place"/> class, using the supplied properties.
        /// </summary>
        /// <param name="id">The unique Id of this place.</param>
        /// <param name="name">The user-assigned name of this place.</param>
        /// <param name="building">The building of this place.</param>
        /// <param name="site">The site of this place.</param>
        /// <param name="picture">The picture of this place.</param>
        /// <param name="notes">The user-supplied notes for this place.</param>
        public Place(int id, string name, string building, string site, byte[] picture, string notes)
        {
            // Location stays null here. A null name or building makes the getters fall back to the
            // next field.
            this.id = id;
            this.name = name;
            this.building = building;
            this.site = site;
            this.picture = picture;
            this.notes = notes;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Place"/> class, using a shallow copy of the <see cref="Place"/>
        /// properties from the supplied <see cref="Place"/>.
        /// </summary>
        /// <param name="place">The existing <see cref="Place"/> to copy the properties out of.</param>
        public Place(Place place)
        {
            this.id = place.id;
            this.name = place.name;
            this.building = place.building;
            this.site = place.site;
            // The picture array and Location are shared with the source. Measurements are not
            // copied, so the copy gets its own empty list on first access.
            this.picture = place.picture;
            this.notes = place.notes;
            this.Location = place.Location;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Name;
        }

        public IList<GoldfishMeasurement> Measurements
        {
            get
            {
                if (measurements == null)
                    measurements = new List<GoldfishMeasurement>();

                return measurements;
            }

            set { measurements = value; }
        }

        public bool Equals(Place other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Id, picture and location are not compared, so two places with different Ids but the
            // same text are equal. Raw fields are compared, so a null name differs from an empty
            // one even when Name returns the same text for both.
            return string.Equals(name, other.name)
                   && string.Equals(building, other.building)
                   && string.Equals(site, other.site)
                   && string.Equals(notes, other.notes);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((Place) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes exactly the fields that Equals compares, so equal places hash alike.
                // Unchecked lets the multiply wrap instead of throwing.
                var hashCode
                    = name?.GetHashCode() ?? 0;

                hashCode = hashCode * 397 ^ (building?.GetHashCode() ?? 0);
                hashCode = hashCode * 397 ^ (site?.GetHashCode() ?? 0);
                hashCode = hashCode * 397 ^ (notes?.GetHashCode() ?? 0);

                return hashCode;
            }
        }

        public int CompareTo(Place other)
        {
            if (other == null || Name == null)
                return -1;

            // Compares the fallback-resolved names in the current culture and breaks ties on
            // Building. A null other sorts after this place.
            var r = Name.CompareTo(other.Name);

            if (r == 0 && Building != null)
                return Building.CompareTo(other.Building);

            return r;
        }

        /// <summary>
        /// Builds "Name;Building;Site" cut to limit characters, appending a field only while the
        /// text is still shorter than limit. With limit 10, Name "Hall" and Building "North" give
        /// "Hall;North", and Site is left out.
        /// </summary>
        public string ToInstrumentString(int limit)
        {
            var builder = new System.Text.StringBuilder();

            builder.Append(Name);
            if (builder.Length < limit)
            {
                builder.Append(';');
                // Building and Site use the fallback getters, so a null building writes the site
                // here.
                builder.Append(Building);

                if (builder.Length < limit)
                {
                    builder.Append(';');
                    builder.Append(Site);
                }
            }

            if (builder.Length > limit)
                builder.Length = limit;

            return builder.ToString();
        }

        /// <summary>
        /// Parses text in the ToInstrumentString form and looks it up among existing places.
        /// Matching is a case-insensitive prefix test in the current culture, so a name cut short
        /// by the instrument limit still finds the full stored place.
        /// </summary>
        public static Place FromInstrumentString(string data, IList<Place> existing, out bool newPlace)
        {
            var pieces = data.Split(';');
            var place = new Place();

            place.Name = pieces[0].Trim();
            // Missing pieces stay empty, and an empty prefix matches any value. "Hall" alone
            // therefore matches the first place whose name starts with Hall.
            if (pieces.Length > 1)
            {
                place.Building = pieces[1].Trim();

                if (pieces.Length > 2)
                    place.Site = pieces[2].Trim();
            }

            var r = from x in existing where x.Name.StartsWith(place.Name, StringComparison.CurrentCultureIgnoreCase)
                    && x.Building.StartsWith(place.Building, StringComparison.CurrentCultureIgnoreCase)
                    && x.Site.StartsWith(place.Site, StringComparison.CurrentCultureIgnoreCase)
                    select x;

            // An exactly named match wins, else the first match in list order. When nothing matches, the
            // returned place has Id 0 and is not added to existing.
            if (r.Any())
            {
                newPlace = false;
                return r.FirstOrDefault(x => string.Equals(x.Name, place.Name, StringComparison.CurrentCultureIgnoreCase)) ?? r.First();
            }
            else
            {
                newPlace = true;
                return place;
            }
        }

        /// <summary>
        /// A single shared instance, so every user of BLANK sees the same object.
        /// </summary>
        public static readonly Place BLANK = new Place();
    }
}
