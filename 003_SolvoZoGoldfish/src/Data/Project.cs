using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Goldfish.Data
{
    /// <summary>
    /// Represents a project associated with measurements.
    /// </summary>
    public class Project : IEquatable<Project>, IComparable<Project>
    {
        /// <summary>
        /// parent is never set from parentId in this class, so it stays null until it is assigned.
        /// </summary>
        private int id;
        private string name;
        private string notes;
        private int parentId;
        private Project parent;
        private byte[] picture;

        private IList<GoldfishMeasurement> measurements;


        /// <summary>
        /// Gets or sets the unique Id of this project.
        /// </summary>
        /// <remarks>Project Id's are unique over the complete system.</remarks>
        public int Id { get { return id; } set { id = value; } }

        /// <summary>
        /// Gets or sets the user-assigned name of this project.
        /// </summary>
        public string Name { get { return name ?? ""; } set { name = value; } }

        /// <summary>
        /// Gets or sets any notes the user might have about this project.
        /// </summary>
        public string Notes { get { return notes; } set { notes = value; } }

        /// <summary>
        /// Gets or sets the Id of the project to which this project is subordinate.
        /// </summary>
        public int ParentId { get { return parentId; } set { parentId = value; } }

        /// <summary>
        /// Gets or sets the project to which this project is subordinate.
        /// </summary>
        public Project Parent { get { return parent; } set { parent = value; } }

        /// <summary>
        /// Gets the name of the project to which this project is subordinate.
        /// </summary>
        public string ParentName { get { return parent != null ? parent.Name : ""; } }

        /// <summary>
        /// Gets or sets the image associated with this project.
        /// </summary>
        public byte[] Picture { get { return picture; } set { picture = value; } }

		/// <summary>
		/// Gets a bitmap of the stored image, or a default if no image is stored.
		/// </summary>
		public BitmapImage PictureThumbnail { get { return GetPicture(true); } }

		/// <summary>
		/// Gets a bitmap of the stored image, or a default if no image is stored.
		/// </summary>
		public BitmapImage PictureFull { get { return GetPicture(false); } }

        /// <summary>
        /// Extracts a <see cref="BitmapImage"/> from the image that is associated with this project.
        /// </summary>
        /// <param name="thumbnail">True if a small thumbnail must be returned, false otherwise.</param>
        /// <returns>A <see cref="BitmapImage"/> of the associated image.</returns>
        private BitmapImage GetPicture(bool thumbnail)
        {
            try
            {
                // A null or empty picture skips decoding and returns the default project image.
                if (Picture != null && Picture.Length > 0)
                {
                    using (var stream = new MemoryStream(Picture))
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        if (thumbnail)
                            image.DecodePixelWidth = 128;
                        image.StreamSource = stream;
                        // OnLoad decodes during EndInit, so the bitmap outlives the disposed
                        // stream.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.EndInit();

                        return image;
                    }
                }
            }
            catch (NotSupportedException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }

            // Reached when there is no picture or when decoding threw.
            return new BitmapImage(new Uri(ImageManager.GetPath("projects")));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Project"/> class, without any properties.
        /// </summary>
        public Project()
        {
            this.id = 0;
            // Name starts empty, ParentId 0 and Parent null.
            this.name = "";
            this.notes = "";
            this.parentId = 0;
            this.picture = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Project"/> class, using the supplied properties.
        /// </summary>
        /// <param name="id">The unique Id of this project.</param>
        /// <param name="name">The user-assigned name of this project.</param>
        /// <param name="notes">The user-supplied notes for this project.</param>
        /// <param name="parent">The Id of the project to which this project is subordinate.</param>
        /// <param name="picture">The image associated with this project.</param>
        public Project(int id, string name, string notes, int parent, byte[] picture)
        {
            this.id = id;
            this.name = name;
            this.notes = notes;
            this.parentId = parent;
            this.parent = null; // this needs to be resolved later
            this.picture = picture;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Project"/> class, using a shallow copy of the <see cref="Project"/>
        /// properties from the supplied <see cref="Project"/>.
        /// </summary>
        /// <param name="project">The existing <see cref="Project"/> to copy the properties out of.</param>
        public Project(Project project)
        {
            this.id = project.id;
            this.name = project.name;
            this.notes = project.notes;
            this.parentId = project.parentId;
            this.parent = project.parent;
            // The picture array and the parent object are shared with the source. Measurements are
            // not copied.
            this.picture = project.picture;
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

        /// <summary>
        /// Returns a value that indicates whether two <see cref="Project"/> objects are equal,
        /// comparing them by all properties.
        /// </summary>
        /// <param name="other">The other <see cref="Project"/> object to compare this object to.</param>
        /// <returns>True if the two objects are equal, false otherwise.</returns>
        public bool Equals(Project other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Compares name, notes and the parent object, but not Id, ParentId or picture. Equals
            // on the parent recurses, so the whole parent chain must match, and a null parent
            // differs from an assigned one.
            return string.Equals(name, other.name)
                   && string.Equals(notes, other.notes)
                   && Equals(parent, other.parent);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((Project) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same fields as Equals. The parent's hash in turn walks up its own
                // parent chain.
                var hashCode = (name != null ? name.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (notes != null ? notes.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (parent != null ? parent.GetHashCode() : 0);

                return hashCode;
            }
        }

        public int CompareTo(Project other)
        {
            if (other == null || Name == null)
                return -1;

            // Projects with the same name are ordered by their parents, recursively. Without a
            // parent the tie stays 0, and a parent compared against a missing one sorts first.
            var r = Name.CompareTo(other.Name);

            if (r == 0 && Parent != null)
                return Parent.CompareTo(other.Parent);

            return r;
        }

        /// <summary>
        /// Only the name is written, cut to limit characters. "Workshop A" with limit 8 gives
        /// "Workshop".
        /// </summary>
        public string ToInstrumentString(int limit)
        {
            var builder = new System.Text.StringBuilder();

            builder.Append(Name);
            if (builder.Length > limit)
                builder.Length = limit;

            return builder.ToString();
        }

        public static Project FromInstrumentString(string data, IList<Project> existing, out bool newProject)
        {
            // Only the first ';' piece is used, so text carrying place fields still matches by
            // name.
            var pieces = data.Split(';');
            var project = new Project();

            project.Name = pieces[0].Trim();

            // A case-insensitive prefix match in the current culture finds a project whose stored
            // name was truncated. An empty name matches the first project in the list.
            var r = from x in existing where x.Name.StartsWith(project.Name, StringComparison.CurrentCultureIgnoreCase) select x;

            // When nothing matches, the returned project has Id 0 and is not added to existing.
            if (r.Any())
            {
                newProject = false;
                return r.FirstOrDefault(x => string.Equals(x.Name, project.Name, StringComparison.CurrentCultureIgnoreCase)) ?? r.First();
            }
            else
            {
                newProject = true;
                return project;
            }
        }

        /// <summary>
        /// A single shared instance, so every user of BLANK sees the same object.
        /// </summary>
        public static readonly Project BLANK = new Project();
    }
}
