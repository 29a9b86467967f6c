/*
 * Holds a person record with text fields, optional picture bytes and a list of measurements
 * created on first use. It also converts a person to and from a short semicolon-separated string
 * for an instrument. Equality and hashing use the six text fields but not Id, picture or
 * measurements, and sorting uses last-then-first name with Department as the tie-breaker. Picture
 * bytes are decoded into a WPF bitmap, and a stock image is used when they are missing or fail to
 * decode.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;

using SolvoZo.GUILibrary.Resources;

using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Data
{
    /// <summary>
    /// Represents a person in the database
    /// </summary>
    public class Person : IComparable<Person>, IEquatable<Person>
    {
        /// <summary>
        /// One instance shared by every user, built by the default constructor with Id 0 and empty
        /// strings. Its setters are public, so a change made through them is seen by every user.
        /// </summary>
        public static readonly Person BLANK = new Person();

        private int id;
        private string identifier;
        private string firstNames;
        private string lastName;
        private string jobTitle;
        private string department;
        private string notes;

        private byte[] picture;

        private IList<GoldfishMeasurement> measurements;

        #region Public Properties

        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public string Identifier
        {
            get { return identifier; }
            set { identifier = value; }
        }

        public string FirstNames
        {
            // These four getters turn a stored null into "", so FullName, sorting and the
            // StartsWith matching never see null. Identifier and Notes return exactly what is
            // stored.
            get { if (firstNames == null) return ""; return firstNames; }
            set { firstNames = value; }
        }

        public string LastName
        {
            get { if (lastName == null) return ""; return lastName; }
            set { lastName = value; }
        }

        public string JobTitle
        {
            get { if (jobTitle == null) return ""; return jobTitle; }
            set { jobTitle = value; }
        }

        public string Department
        {
            get { if (department == null) return ""; return department; }
            set { department = value; }
        }

        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

        public byte[] Picture
        {
            get { return picture; }
            set { picture = value; }
        }

        /// <summary>
        /// Gets a thumbnail image of the photo
        /// </summary>
        /// <returns>Thumbnail image</returns>
        public BitmapImage PictureThumbnail
        {
            get { return GetPicture(true); }
        }

        /// <summary>
        /// Gets a full-resolution image of the photo
        /// </summary>
        /// <returns>Full picture</returns>
        public BitmapImage PictureFull
        {
            get { return GetPicture(false); }
        }

        private BitmapImage GetPicture(bool thumbnail)
        {
            try
            {
                // Null or empty bytes go straight to the fallback. With only DecodePixelWidth set
                // to 128, WPF decodes to that width and scales the height to keep the aspect
                // ratio. OnLoad reads all pixels during EndInit, so the stream can be disposed
                // before the image is used. The three caught exceptions cover undecodable data;
                // any other exception propagates.
                if (Picture != null && Picture.Length > 0)
                {
                    using (var m = new MemoryStream(Picture))
                    {
                        var fimg = new BitmapImage();
                        fimg.BeginInit();
                        if (thumbnail) fimg.DecodePixelWidth = 128;
                        fimg.StreamSource = m;
                        fimg.CacheOption = BitmapCacheOption.OnLoad;
                        fimg.EndInit();
                        return fimg;
                    }
                }
            }
            catch (NotSupportedException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            // Fallback image loaded from the path ImageManager gives for "people".
            return new BitmapImage(new Uri(ImageManager.GetPath("people"))); ;
        }

        /// <summary>
        /// Gets the person's full name first name then last name
        /// </summary>
        public string FullName
        {
            // Trim drops the joining space when one part is empty, so first name "" and last name
            // "Smith" give "Smith".
            get { return (FirstNames + " " + LastName).Trim(); }
        }

        /// <summary>
        /// Gets the person's full name, last name then first name
        /// </summary>
        public string FullNameR
        {
            get { return (LastName + " " + FirstNames).Trim(); }
        }

        #endregion Public Properties

        /// <summary>
        /// Initializes a new instance of the Person class
        /// </summary>
        public Person()
        {
            this.id = 0;
            this.identifier = "";
            this.firstNames = "";
            this.lastName = "";
            this.jobTitle = "";
            this.department = "";
            this.notes = "";
            this.picture = null;
        }

        /// <summary>
        /// Initializes a new instance of the Person class
        /// </summary>
        /// <param name="id">Unique database ID</param>
        /// <param name="identifier">Staff ID</param>
        /// <param name="firstNames">First names</param>
        /// <param name="lastName">Last name</param>
        /// <param name="jobTitle">Job title</param>
        /// <param name="department">Department</param>
        /// <param name="notes">Notes</param>
        /// <param name="picture">Picture data</param>
        public Person(int id, string identifier, string firstNames, string lastName, string jobTitle, string department, string notes, byte[] picture)
        {
            this.id = id;
            this.identifier = identifier;
            this.firstNames = firstNames;
            this.lastName = lastName;
            this.jobTitle = jobTitle;
            this.department = department;
            this.notes = notes;
            this.picture = picture;
        }

        /// <summary>
        /// Initializes a new instance of the Person class
        /// </summary>
        /// <param name="p">Person to copy</param>
        public Person(Person p)
        {
            // Copies field values rather than going through the getters, so nulls stay null. The
            // picture array reference is shared, and Measurements is not copied, so the copy
            // starts with a fresh empty list on first access.
            this.id = p.id;
            this.identifier = p.identifier;
            this.firstNames = p.firstNames;
            this.lastName = p.lastName;
            this.jobTitle = p.jobTitle;
            this.department = p.department;
            this.notes = p.notes;
            this.picture = p.picture;
        }

        public override string ToString()
        {
            return this.FullName;
        }

        /// <summary>
        /// Created on first get, so it is not null unless null is assigned through the setter.
        /// </summary>
        public IList<GoldfishMeasurement> Measurements
        {
            get
            {
                if (this.measurements == null)
                {
                    this.measurements = new List<GoldfishMeasurement>();
                }
                return this.measurements;
            }
            set { this.measurements = value; }
        }

        public bool Equals(Person other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Id is left out, so two rows with different IDs but the same text are equal. Raw
            // fields are compared ordinally, so a null field and "" are not equal.
            return string.Equals(this.identifier, other.identifier) && string.Equals(this.firstNames, other.firstNames) && string.Equals(this.lastName, other.lastName) && string.Equals(this.jobTitle, other.jobTitle) && string.Equals(this.department, other.department) && string.Equals(this.notes, other.notes);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Person)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same six fields as Equals, multiplying by 397 at each step.
                // unchecked lets the arithmetic wrap on overflow instead of throwing.
                int hashCode = (this.identifier != null ? this.identifier.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.firstNames != null ? this.firstNames.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.lastName != null ? this.lastName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.jobTitle != null ? this.jobTitle.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.department != null ? this.department.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.notes != null ? this.notes.GetHashCode() : 0);
                return hashCode;
            }
        }

        public int CompareTo(Person other)
        {
            // A null other returns -1, so this person sorts before null. The Department getter
            // never returns null, so whenever the reversed names compare equal, Department decides
            // the order.
            if (other == null) return -1;
            if (this.FullNameR.CompareTo(other.FullNameR) == 0 && this.Department != null)
            {
                return this.Department.CompareTo(other.Department);
            }
            return this.FullNameR.CompareTo(other.FullNameR);
        }

        public string ToInstrumentString(int limit)
        {
            // Builds "First;Last;Job;Department", adding the next field only while the length so
            // far is under limit, then cuts to limit. With limit 10 and "Anna", "Berg",
            // "Engineer": "Anna" (4) continues, "Anna;Berg" (9) continues, "Anna;Berg;Engineer"
            // (18) stops, and the result is cut to "Anna;Berg;".
            var dataString = new StringBuilder();
            dataString.Append(this.FirstNames);
            if (dataString.Length < limit)
            {
                dataString.Append(';');
                dataString.Append(this.LastName);
                if (dataString.Length < limit)
                {
                    dataString.Append(';');
                    dataString.Append(this.JobTitle);
                    if (dataString.Length < limit)
                    {
                        dataString.Append(';');
                        dataString.Append(this.Department);
                    }
                }
            }
            if (dataString.Length > limit)
            {
                dataString.Length = limit;
            }
            return dataString.ToString();
            
        }

        public static Person FromInstrumentString(string data, IList<Person> existing, out bool newPerson)
        {
            // Split always returns at least one element, so datas[0] exists. Parts missing from
            // the string stay "" from the constructor, and each part is trimmed.
            var datas = data.Split(';');
            var person = new Person();
            
            person.FirstNames = datas[0].Trim();
            if (datas.Length > 1)
            {
                person.LastName = datas[1].Trim();
                if (datas.Length > 2)
                {
                    person.JobTitle = datas[2].Trim();
                    if (datas.Length > 3)
                    {
                        person.Department = datas[3].Trim();
                    }
                }
            }

            // An existing person matches when each of their fields starts with the parsed one,
            // case-insensitively in the current culture. This lets a string truncated by
            // ToInstrumentString still match, and an empty part matches anything. A match with
            // exactly the same names wins, else the first match in list order.
            var existingPerson = existing.FirstOrDefault(x => string.Equals(x.FirstNames, person.FirstNames, StringComparison.CurrentCultureIgnoreCase) &&
                                                             string.Equals(x.LastName, person.LastName, StringComparison.CurrentCultureIgnoreCase) &&
                                                             x.JobTitle.StartsWith(person.JobTitle, StringComparison.CurrentCultureIgnoreCase) &&
                                                             x.Department.StartsWith(person.Department, StringComparison.CurrentCultureIgnoreCase))
                                 ?? existing.FirstOrDefault(x => x.FirstNames.StartsWith(person.FirstNames, StringComparison.CurrentCultureIgnoreCase) &&
                                                             x.LastName.StartsWith(person.LastName, StringComparison.CurrentCultureIgnoreCase) &&
                                                             x.JobTitle.StartsWith(person.JobTitle, StringComparison.CurrentCultureIgnoreCase) &&
                                                             x.Department.StartsWith(person.Department, StringComparison.CurrentCultureIgnoreCase));
            // newPerson tells the caller whether the result came from existing or is a new object
            // built from the string and not yet in the list.
            if (existingPerson != null)
            {
                newPerson = false;
                return existingPerson;
            }
            newPerson = true;
            return person;
        }
    }
}
