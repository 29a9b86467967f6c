using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// The markers of one kind taken together (same type, name and colour): their count, total
    /// duration and the values over them (Values, also by index for the list's columns).
    /// </summary>
    public class MarkerGroup : IComparable<MarkerGroup>
    {
        public Marker Group { get; private set; }
        public IList<Marker> Markers { get; private set; }
        public IList<AcousticValue> Values { get; private set; }
        public TimeSpan Duration { get; private set; }

        public MarkerGroup(Marker group, IList<Marker> markers, TimeSpan duration, IList<AcousticValue> values)
        {
            Group = group;
            Markers = markers ?? new List<Marker>();
            Duration = duration;
            Values = values ?? new List<AcousticValue>();
        }

        public string Name { get { return Group.Name; } }
        public Colour Colour { get { return Group.Colour; } }
        public Marker.Type MarkerType { get { return Group.MarkerType; } }
        public int Count { get { return Markers.Count; } }

        /// <summary>
        /// The i-th value as a number, NaN if there is none.
        /// </summary>
        public float this[int index]
        {
            get { return index >= 0 && index < Values.Count ? ValueHelper.ToSingle(Values[index]) : float.NaN; }
        }

        public int CompareTo(MarkerGroup other)
        {
            return other == null ? 1 : string.Compare(Name, other.Name, StringComparison.CurrentCulture);
        }

        /// <summary>
        /// The kinds of user, audio and trigger markers (the kinds a new marker can take, see
        /// MarkerDialog).
        /// </summary>
        public static IList<Marker> GetMarkerGroups(IList<Marker> markers)
        {
            return GetMarkerGroups(markers, true, true, true, false);
        }

        /// <summary>
        /// One marker for each kind of marker (type, name and colour), in the order they first
        /// appear, of the kinds shown: user, audio and trigger markers as asked, data markers
        /// (overload, pause ...) when includeDataMarkers is set.
        /// </summary>
        public static IList<Marker> GetMarkerGroups(IList<Marker> markers, bool showUserMarkers, bool showAudioMarkers,
            bool showTriggerMarkers, bool includeDataMarkers)
        {
            List<Marker> groups = new List<Marker>();
            foreach (Marker m in markers)
            {
                bool shown;
                switch (m.MarkerType)
                {
                    case Marker.Type.User:
                    case Marker.Type.UserEvent:
                        shown = showUserMarkers;
                        break;
                    case Marker.Type.Audio:
                    case Marker.Type.AudioRecording:
                    case Marker.Type.AudioSnippet:
                        shown = showAudioMarkers;
                        break;
                    case Marker.Type.Trigger:
                    case Marker.Type.Event:
                    case Marker.Type.EventMarker:
                        shown = showTriggerMarkers;
                        break;
                    default:
                        shown = includeDataMarkers;
                        break;
                }
                if (shown && !groups.Any(g => g.MarkerType == m.MarkerType && g.Name == m.Name && g.Colour == m.Colour))
                {
                    groups.Add(m);
                }
            }
            return groups;
        }
    }
}
