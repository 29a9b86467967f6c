using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A marked period of a measurement's time history: a user's label, an audio recording, a
    /// trigger, or a data flag such as overload, pause or tamper. StoredTypeString is the form its
    /// type is stored in: "Data:" and a flag ("Data:Overload"), "User:" and a name, "Trigger",
    /// "Audio"; anything else is a user marker.
    /// </summary>
    [Serializable]
    public class Marker
    {
        public enum Type
        {
            User,
            UserEvent,
            Audio,
            AudioRecording,
            AudioSnippet,
            Trigger,
            Event,
            EventMarker,
            Label,
            Flag,
            Stored,
            Interaction,
            Error,
            MISC,
            EXCLUDE,
            Flight,
            Trip,
            Time,
            GroupBirth,
            VisibleArea,
            Reserved,
            // The same kinds under the names their callers use: a user's marker is made as Manual
            // (the marker dialog) or UserMarker (the graph) and read back as UserMarker, and the
            // views test User.
            UserMarker = User,
            Manual = User,
            AudioMarker = Audio,
            MarkerTrigger = Trigger,
        }

        public enum SubType
        {
            None,
            Overload,
            Pause,
            Tamper,
            BackErase,
            Erase,
            InteractionPause,
            NormalHighVoltage,
            OVERLOAD,
            PAUSE,
            MISC_OVERLOAD,
            MISC_PAUSE,
            TypeOverload,
            TypePause,
            TypeTamper,
            TypePostErase,
        }

        private const string DATA_PREFIX = "Data:";
        private const string USER_PREFIX = "User:";

        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The database ID, 0 until stored.</summary>
        public int ID { get; set; }
        /// <summary>True if the marked period is left out of the measurement's results.</summary>
        public bool Exclude { get; set; }
        public Colour Colour { get; set; }
        public Type MarkerType { get; set; }
        public SubType MarkerSubType { get; set; }
        /// <summary>The user's type name of a "User:" marker.</summary>
        private string userType;

        public TimeSpan Duration
        {
            get { return End - Start; }
        }

        public Marker()
        {
            MarkerType = Type.UserMarker;
        }

        public Marker(Marker other)
        {
            Start = other.Start;
            End = other.End;
            Name = other.Name;
            Description = other.Description;
            ID = other.ID;
            Exclude = other.Exclude;
            Colour = other.Colour;
            MarkerType = other.MarkerType;
            MarkerSubType = other.MarkerSubType;
            userType = other.userType;
        }

        public Marker(DateTime start, DateTime end, string name, Type type, SubType subType)
        {
            Start = start;
            End = end;
            Name = name;
            MarkerType = type;
            MarkerSubType = subType;
            // A marker made as an EXCLUDE marker (the pauses and overloads of imported time
            // histories) leaves its period out.
            Exclude = type == Type.EXCLUDE;
        }

        public Marker(DateTime start, DateTime end, string name, Colour colour, Type type)
            : this(start, end, name, type, SubType.None)
        {
            Colour = colour;
        }

        public Marker(DateTime start, DateTime end, string name, Colour colour, Type type, bool exclude)
            : this(start, end, name, colour, type)
        {
            Exclude = exclude;
        }

        /// <summary>
        /// The type as stored. Setting it sets MarkerType and MarkerSubType: a stored data flag
        /// comes back as its Type* sub type (TypeOverload, TypePause, TypeTamper, TypePostErase).
        /// </summary>
        public string StoredTypeString
        {
            get
            {
                switch (MarkerType)
                {
                    case Type.Trigger:
                        return "Trigger";
                    case Type.Audio:
                    case Type.AudioRecording:
                    case Type.AudioSnippet:
                        return "Audio";
                    case Type.User:
                    case Type.UserEvent:
                        return userType != null ? USER_PREFIX + userType : "User";
                    default:
                        return DATA_PREFIX + DataFlagName();
                }
            }
            set
            {
                userType = null;
                MarkerSubType = SubType.None;
                if (value == null)
                {
                    MarkerType = Type.UserMarker;
                }
                else if (value.StartsWith(DATA_PREFIX))
                {
                    // "Data:" and a flag, or the type of a data marker that has none ("Data:Flag").
                    string flag = value.Substring(DATA_PREFIX.Length);
                    Type type;
                    MarkerType = Type.Label;
                    MarkerSubType = ParseDataFlag(flag);
                    if (MarkerSubType == SubType.None && Enum.TryParse(flag, out type))
                    {
                        MarkerType = type;
                    }
                }
                else if (value.StartsWith(USER_PREFIX))
                {
                    MarkerType = Type.User;
                    userType = value.Substring(USER_PREFIX.Length);
                }
                else if (value == "Trigger")
                {
                    MarkerType = Type.MarkerTrigger;
                }
                else if (value == "Audio")
                {
                    MarkerType = Type.AudioMarker;
                }
                else
                {
                    MarkerType = Type.UserMarker;
                }
            }
        }

        /// <summary>
        /// The stored name of a data marker's flag: one name for each flag's spellings.
        /// </summary>
        private string DataFlagName()
        {
            switch (MarkerSubType)
            {
                case SubType.Overload:
                case SubType.OVERLOAD:
                case SubType.MISC_OVERLOAD:
                case SubType.TypeOverload:
                    return "Overload";
                case SubType.Pause:
                case SubType.PAUSE:
                case SubType.MISC_PAUSE:
                case SubType.InteractionPause:
                case SubType.TypePause:
                    return "Pause";
                case SubType.Tamper:
                case SubType.TypeTamper:
                    return "Tamper";
                case SubType.BackErase:
                case SubType.Erase:
                case SubType.TypePostErase:
                    return "PostErase";
                case SubType.None:
                    return MarkerType.ToString();
                default:
                    return MarkerSubType.ToString();
            }
        }

        private static SubType ParseDataFlag(string flag)
        {
            switch (flag)
            {
                case "Overload": return SubType.TypeOverload;
                case "Pause": return SubType.TypePause;
                case "Tamper": return SubType.TypeTamper;
                case "PostErase": return SubType.TypePostErase;
            }
            SubType subType;
            return Enum.TryParse(flag, out subType) ? subType : SubType.None;
        }

        /// <summary>
        /// The periods between start and end that no marker covers, in time order.
        /// </summary>
        public static List<Marker> InvertMarkers(IList<Marker> markers, DateTime start, DateTime end)
        {
            List<Marker> gaps = new List<Marker>();
            DateTime current = start;
            foreach (Marker m in markers.OrderBy(x => x.Start))
            {
                if (m.Start > current)
                {
                    DateTime gapEnd = m.Start < end ? m.Start : end;
                    if (gapEnd > current)
                    {
                        gaps.Add(new Marker(current, gapEnd, "", Type.UserMarker, SubType.None));
                    }
                }
                if (m.End > current)
                {
                    current = m.End;
                }
                if (current >= end)
                {
                    break;
                }
            }
            if (current < end)
            {
                gaps.Add(new Marker(current, end, "", Type.UserMarker, SubType.None));
            }
            return gaps;
        }

        public override string ToString()
        {
            return Name + " " + Start + " - " + End;
        }
    }
}
