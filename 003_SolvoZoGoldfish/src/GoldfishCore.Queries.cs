/*
 * Reads measurements and groups from the read-only main database, and measurements listed in the
 * cloud account, filtered by group, person, place, project, instrument, day or loading type. Each
 * loader follows the same steps: open a connection, take a base query constant, append a WHERE
 * clause with bound parameters, read the rows with ReadMeasurements or ReadGroups, close, and
 * return. Group-scoped measurement loaders wrap every row in a GroupedMeasurement tied to the
 * requested group. Ungrouped and "All" loaders return the rows as read. Group loaders sort their
 * results in memory because their queries carry no ORDER BY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta;
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish
{
    /// <summary>
    /// The underlying core of the Goldfish application, including the measurement database and cloud synchronisation.
    /// </summary>
    public partial class GoldfishCore : Core
    {
        #region MEASUREMENT DATABASE LOADING
        /// <summary>
        /// Returns the non-deleted measurements of one group, oldest StartTime first, each wrapped
        /// with that group by ToGroupedMeasurements. The using block disposes the connection even
        /// if the query throws before Close is reached.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurements(GoldfishGroup group)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                qc.CommandText += " WHERE GroupID = @GroupID AND Deleted = FALSE ORDER BY StartTime";
                qc.AddParameter("@GroupID", group.Id);
                DBReader reader = conn.ExecuteReader(qc);
                IList<GoldfishMeasurement> results = ReadMeasurements(reader);
                conn.Close();

                return ToGroupedMeasurements(group, results);
            }
        }

        /// <summary>
        /// Same filter as LoadMeasurements(group), but run against the GroupLink_Old table, so it
        /// finds measurements linked to the group under the older link table.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsOldGroup(GoldfishGroup group)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                qc.CommandText += " WHERE GroupID = @GroupID AND Deleted = FALSE ORDER BY StartTime";
                // String.Replace changes every occurrence of "GroupLink" in the full text, the
                // base query and the appended clause alike. It must come after the WHERE clause is
                // appended and before the command executes.
                qc.CommandText = qc.CommandText.Replace("GroupLink", "GroupLink_Old");
                qc.AddParameter("@GroupID", group.Id);
                DBReader reader = conn.ExecuteReader(qc);
                IList<GoldfishMeasurement> results = ReadMeasurements(reader);
                conn.Close();

                return ToGroupedMeasurements(group, results);
            }
        }

        /// <summary>
        /// Narrows the group's measurements to one person. Both the group and the person id are
        /// bound as parameters, and rows are wrapped with the requested group.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurements(GoldfishGroup group, Person person)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                qc.CommandText += " WHERE GroupID = @GroupID AND Person = @Person AND Deleted = FALSE ORDER BY StartTime";
                qc.AddParameter("@GroupID", group.Id);
                qc.AddParameter("@Person", person.Id);
                DBReader reader = conn.ExecuteReader(qc);
                IList<GoldfishMeasurement> results = ReadMeasurements(reader);
                conn.Close();

                return ToGroupedMeasurements(group, results);
            }
        }

        /// <summary>
        /// Narrows the group's measurements to one place, matched on the place id, and wraps each
        /// row with the requested group.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurements(GoldfishGroup group, Place place)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                qc.CommandText += " WHERE GroupID = @GroupID AND Place = @Place AND Deleted = FALSE ORDER BY StartTime";
                qc.AddParameter("@GroupID", group.Id);
                qc.AddParameter("@Place", place.Id);
                DBReader reader = conn.ExecuteReader(qc);
                IList<GoldfishMeasurement> results = ReadMeasurements(reader);
                conn.Close();

                return ToGroupedMeasurements(group, results);
            }
        }

        /// <summary>
        /// Narrows the group's measurements to one project, matched on the project id, and wraps
        /// each row with the requested group.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurements(GoldfishGroup group, Project project)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                qc.CommandText += " WHERE GroupID = @GroupID AND Project = @Project AND Deleted = FALSE ORDER BY StartTime";
                qc.AddParameter("@GroupID", group.Id);
                qc.AddParameter("@Project", project.Id);
                DBReader reader = conn.ExecuteReader(qc);
                IList<GoldfishMeasurement> results = ReadMeasurements(reader);
                conn.Close();

                return ToGroupedMeasurements(group, results);
            }
        }

        public IList<GoldfishMeasurement> LoadMeasurements(GoldfishGroup group, GoldfishMeasurementLoadingType gmlt, DateTime date)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                qc.CommandText += GROUPED_WHERE_BLOCK;
                if (gmlt == GoldfishMeasurementLoadingType.RecentRecorded)
                {
                    // The window runs from midnight of the given day to midnight of the next. For
                    // a date of 3:30 pm, @Start is 00:00 that day and @End is 00:00 the following
                    // day. BETWEEN is inclusive at both ends, so a row stamped exactly at the next
                    // midnight also matches.
                    qc.CommandText += " AND StartTime BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
                    qc.AddParameter("@Start", date.Date);
                    qc.AddParameter("@End", date.Date.AddDays(1));
                }
                else if (gmlt == GoldfishMeasurementLoadingType.RecentUsed)
                {
                    // Uses the same one-day window as the recorded case, but filters on LastUsed
                    // instead of StartTime.
                    qc.CommandText += " AND LastUsed BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
                    qc.AddParameter("@Start", date.Date);
                    qc.AddParameter("@End", date.Date.AddDays(1));
                }
                else if (gmlt == GoldfishMeasurementLoadingType.Favourite && !group.Favourite)
                {
                    qc.CommandText += " AND Measurement.Favourite = TRUE AND Deleted = FALSE ORDER BY StartTime";
                }
                else if (gmlt == GoldfishMeasurementLoadingType.Favourite)
                {
                    qc.CommandText += " AND Deleted = FALSE ORDER BY StartTime";
                }
                qc.AddParameter("@GroupID", group.Id);
                DBReader reader = conn.ExecuteReader(qc);
                IList<GoldfishMeasurement> results = ReadMeasurements(reader);
                conn.Close();

                return ToGroupedMeasurements(group, results);
            }
        }

        public IList<GoldfishMeasurement> LoadMeasurements(GoldfishGroup group, string instrument)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_MEASUREMENT_LOAD_QUERY);
                qc.CommandText += " WHERE GroupID = @GroupID AND (Instrument = @Instrument OR Instrument2 = @Instrument) AND Deleted = FALSE ORDER BY StartTime";
                qc.AddParameter("@GroupID", group.Id);
                qc.AddParameter("@Instrument", instrument);
                DBReader reader = conn.ExecuteReader(qc);
                IList<GoldfishMeasurement> results = ReadMeasurements(reader);
                conn.Close();

                return ToGroupedMeasurements(group, results);
            }
        }

        /// <summary>
        /// Lists measurement files in the cloud account, keeps those whose UniqueId is found in the
        /// local database, and loads those rows by numeric id. The rows are returned as read,
        /// without GroupedMeasurement wrapping. Any status other than the three handled returns an
        /// empty array without calling the cloud.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsCloud(CloudSync.FileStatus type)
        {
            IEnumerable<CloudMeasurementItem> cloudItems = null;

            switch (type)
            {
                case CloudSync.FileStatus.Favourite:
                    // Favourite means files whose cloud reason is Copy or Move.
                    cloudItems = OptimusCloud.ListFiles<CloudMeasurementItem>(CloudAccount).Where(x => x.Reason == OptimusCloud.FileReason.Copy || x.Reason == OptimusCloud.FileReason.Move);
                    break;

                case CloudSync.FileStatus.Manual:
                    // Manual means files whose cloud reason is Manual.
                    cloudItems = OptimusCloud.ListFiles<CloudMeasurementItem>(CloudAccount).Where(x => x.Reason == OptimusCloud.FileReason.Manual);
                    break;

                case CloudSync.FileStatus.Temporary:
                    // Temporary files come from the DownloadExpires container. Only names ending
                    // in ".mtp" whose Expires time is still later than the current UTC time are
                    // kept.
                    cloudItems = OptimusCloud.ListFiles<CloudMeasurementItem>(CloudAccount, container: OptimusCloud.FileType.DownloadExpires).Where(x => x.Name.EndsWith(".mtp") && x.Expires > DateTime.UtcNow);
                    break;

                default:
                    return new GoldfishMeasurement[0];
            }

            // Get list of IDs and remove any that shouldn't be there
            Dictionary<Guid, int> ids = GetMeasurementUniqueIDList();
            // Database ids of cloud files that match a local measurement. A cloud item whose
            // UniqueId has no local row is skipped. If two cloud items share a UniqueId, the id is
            // added twice, which only repeats a value in the IN list.
            List<int> viableIds = new List<int>();

            // Enumerating here is what applies the deferred Where filter chosen in the switch.
            foreach (CloudMeasurementItem cmi in cloudItems)
            {
                // Looks each GUID up in the map from GetMeasurementUniqueIDList, which maps a GUID
                // to its database id, and converts it into a row id.
                if (ids.ContainsKey(cmi.UniqueId)) viableIds.Add(ids[cmi.UniqueId]);
            }

            // If no viable items, don't bother looking up anything
            if (viableIds.Count == 0) return new GoldfishMeasurement[0];

            // Query database and return
            DBConnection conn = MainDatabaseReadOnly;
            // Unlike most loaders above, this connection is opened outside a using block and is
            // released only through the explicit Close.
            conn.Open();
            // The ids are ints joined with commas. For example, ids 4, 9 and 12 produce "4,9,12",
            // which gives "WHERE ID IN (4,9,12)".
            string joined = String.Join(",", viableIds);
            // ALL_MEASUREMENT_LOAD_QUERY is used rather than the grouped base query, because the
            // ids come from cloud files and not from one group.
            DBCommand qc = new DBCommand(ALL_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += $" WHERE ID IN ({joined}) AND Deleted = FALSE ORDER BY StartTime";
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        /// <summary>
        /// Wraps every row in a GroupedMeasurement paired with the single given group, keeping
        /// order and count. An empty input gives an empty array. The returned array is typed as
        /// IList of the base measurement type.
        /// </summary>
        private static IList<GoldfishMeasurement> ToGroupedMeasurements(GoldfishGroup group, IList<GoldfishMeasurement> results)
        {
            GroupedMeasurement[] grouped = new GroupedMeasurement[results.Count];

            for (int i = 0; i < grouped.Length; i++)
            {
                grouped[i] = new GroupedMeasurement(results[i], group);
            }

            return grouped;
        }

        /// <summary>
        /// Builds one entry per result row. A row whose measurement belongs to at most one group is
        /// passed through unwrapped. A measurement in several groups is expected to appear once per
        /// group, and each appearance is wrapped with the next group in its Groups list.
        /// </summary>
        private static IList<GoldfishMeasurement> ToGroupedMeasurements(IList<GoldfishMeasurement> results)
        {
            // Maps a measurement Id to how many of its rows have been wrapped so far. The count is
            // the index into that measurement's Groups for its next appearance.
            Dictionary<int, int> counts = new Dictionary<int, int>();
            List<GoldfishMeasurement> list = new List<GoldfishMeasurement>(results.Count);

            for (int i = 0; i < results.Count; i++)
            {
                // A measurement with zero groups or one group needs no pairing, so it is added as
                // is.
                if (results[i].Groups.Count <= 1)
                {
                    list.Add(results[i]);
                }
                else
                {
                    int id = results[i].Id;
                    if (!counts.ContainsKey(id)) counts.Add(id, 0);
                    // Example: Id 7 appears twice and its Groups is [A, B]. The first row is
                    // paired with A, counts[7] becomes 1, and the second row is paired with B.
                    // This requires an Id to appear no more often than its Groups list is long,
                    // because counts[id] indexes Groups directly.
                    list.Add(new GroupedMeasurement(results[i], results[i].Groups[counts[id]]));
                    counts[id]++;
                }
            }

            return list;
        }
        #endregion

        #region GROUP DATABASE LOADING

        /// <summary>
        /// Returns the non-deleted groups for a person, ordered by GoldfishGroup's own comparison
        /// via List.Sort. That sort throws if GoldfishGroup cannot be compared.
        /// </summary>
        public IList<GoldfishGroup> LoadGroups(Person person)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_GROUP_LOAD_QUERY);
                qc.CommandText += " WHERE Person = @Person AND Deleted = FALSE";
                qc.AddParameter("@Person", person.Id);
                DBReader reader = conn.ExecuteReader(qc);
                List<GoldfishGroup> results = ReadGroups(reader);
                // Sorting happens after ReadGroups and in memory, because the query has no ORDER
                // BY.
                results.Sort();
                conn.Close();

                return results;
            }
        }

        /// <summary>
        /// Returns the non-deleted groups for a place, matched on the place id and sorted in
        /// memory.
        /// </summary>
        public IList<GoldfishGroup> LoadGroups(Place place)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_GROUP_LOAD_QUERY);
                qc.CommandText += " WHERE Place = @Place AND Deleted = FALSE";
                qc.AddParameter("@Place", place.Id);
                DBReader reader = conn.ExecuteReader(qc);
                List<GoldfishGroup> results = ReadGroups(reader);
                results.Sort();
                conn.Close();

                return results;
            }
        }

        /// <summary>
        /// Returns the non-deleted groups for a project, matched on the project id and sorted in
        /// memory.
        /// </summary>
        public IList<GoldfishGroup> LoadGroups(Project project)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_GROUP_LOAD_QUERY);
                qc.CommandText += " WHERE Project = @Project AND Deleted = FALSE";
                qc.AddParameter("@Project", project.Id);
                DBReader reader = conn.ExecuteReader(qc);
                List<GoldfishGroup> results = ReadGroups(reader);
                results.Sort();
                conn.Close();

                return results;
            }
        }

        /// <summary>
        /// Loads groups recorded or used within a span ending with today, or the favourite groups,
        /// depending on gmlt. Times are based on local DateTime.Now, not UTC.
        /// </summary>
        public IList<GoldfishGroup> LoadGroups(GoldfishMeasurementLoadingType gmlt, TimeSpan span)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_GROUP_LOAD_QUERY);
                if (gmlt == GoldfishMeasurementLoadingType.RecentRecorded)
                {
                    qc.CommandText += " WHERE StartTime BETWEEN @Start AND @End AND Deleted = FALSE";
                    // @Start is today's midnight minus the span, and @End is tomorrow's midnight.
                    // With a seven-day span, this covers today plus the seven previous calendar
                    // days.
                    qc.AddParameter("@Start", DateTime.Now.Date.Subtract(span));
                    qc.AddParameter("@End", DateTime.Now.Date.AddDays(1));
                }
                else if (gmlt == GoldfishMeasurementLoadingType.RecentUsed)
                {
                    qc.CommandText += " WHERE LastUsed BETWEEN @Start AND @End AND Deleted = FALSE";
                    qc.AddParameter("@Start", DateTime.Now.Date.Subtract(span));
                    qc.AddParameter("@End", DateTime.Now.Date.AddDays(1));
                }
                else if (gmlt == GoldfishMeasurementLoadingType.Favourite)
                {
                    // This branch replaces the whole base query instead of appending to it. It
                    // selects distinct group ids from the link table where either the group or any
                    // linked measurement is a favourite. Through the left joins, a group with
                    // several favourite measurements still yields one id.
                    qc.CommandText = "SELECT DISTINCT GroupID FROM GroupLink LEFT JOIN Measurement ON GroupLink.Measurement = Measurement.ID LEFT JOIN GroupTab ON GroupTab.ID = GroupLink.GroupID WHERE (GroupTab.Favourite = @Favourite OR Measurement.Favourite = @Favourite) AND Deleted = FALSE";
                    // One @Favourite parameter set to true serves both the group flag comparison
                    // and the measurement flag comparison.
                    qc.AddParameter("@Favourite", true);
                }
                DBReader reader = conn.ExecuteReader(qc);
                List<GoldfishGroup> results = ReadGroups(reader);
                results.Sort();
                conn.Close();

                return results;
            }
        }

        /// <summary>
        /// Finds non-deleted groups whose Instrument or Instrument2 column equals the given name.
        /// </summary>
        public IList<GoldfishGroup> LoadGroups(string instrument)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_GROUP_LOAD_QUERY);
                qc.CommandText += " WHERE (Instrument = @Instrument OR Instrument2 = @Instrument) AND Deleted = FALSE";
                qc.AddParameter("@Instrument", instrument);
                DBReader reader = conn.ExecuteReader(qc);
                List<GoldfishGroup> results = ReadGroups(reader);
                results.Sort();
                conn.Close();

                return results;
            }
        }

        /// <summary>
        /// Returns the non-deleted groups whose StartTime falls between the day's midnight and the
        /// next midnight, both ends inclusive.
        /// </summary>
        public IList<GoldfishGroup> LoadGroups(DateTime date)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_GROUP_LOAD_QUERY);
                qc.CommandText += " WHERE StartTime BETWEEN @Start AND @End AND Deleted = FALSE";
                qc.AddParameter("@Start", date.Date);
                qc.AddParameter("@End", date.Date.AddDays(1));
                DBReader reader = conn.ExecuteReader(qc);
                List<GoldfishGroup> results = ReadGroups(reader);
                results.Sort();
                conn.Close();

                return results;
            }
        }

        /// <summary>
        /// Same one-day window as LoadGroups(DateTime), applied to LastUsed instead of StartTime.
        /// </summary>
        public IList<GoldfishGroup> LoadGroupsUsed(DateTime date)
        {
            using (DBConnection conn = MainDatabaseReadOnly)
            {
                conn.Open();
                DBCommand qc = new DBCommand(BASIC_GROUP_LOAD_QUERY);
                qc.CommandText += " WHERE LastUsed BETWEEN @Start AND @End AND Deleted = FALSE";
                qc.AddParameter("@Start", date.Date);
                qc.AddParameter("@End", date.Date.AddDays(1));
                DBReader reader = conn.ExecuteReader(qc);
                List<GoldfishGroup> results = ReadGroups(reader);
                results.Sort();
                conn.Close();

                return results;
            }
        }

        #endregion

        #region UNGROUPED MEASUREMENT DATABASE LOADING

        /// <summary>
        /// Returns a person's non-deleted measurements that belong to no group, oldest first.
        /// COALESCE treats a null GroupID and a GroupID of 0 alike as "no group". Rows are not
        /// wrapped, since there is no group to pair them with.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsUngrouped(Person person)
        {
            // The connection here is not in a using block, so Close is the only step that releases
            // it.
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand qc = new DBCommand(UNGROUPED_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += " WHERE COALESCE(GroupID, 0) = 0 AND Person = @Person AND Deleted = FALSE ORDER BY StartTime";
            qc.AddParameter("@Person", person.Id);
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        /// <summary>
        /// Returns a place's non-deleted measurements that have no group, oldest first, matched on
        /// the place id.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsUngrouped(Place place)
        {
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand qc = new DBCommand(UNGROUPED_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += " WHERE COALESCE(GroupID, 0) = 0 AND Place = @Place AND Deleted = FALSE ORDER BY StartTime";
            qc.AddParameter("@Place", place.Id);
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        /// <summary>
        /// Returns a project's non-deleted measurements that have no group, oldest first, matched
        /// on the project id.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsUngrouped(Project project)
        {
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand qc = new DBCommand(UNGROUPED_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += " WHERE COALESCE(GroupID, 0) = 0 AND Project = @Project AND Deleted = FALSE ORDER BY StartTime";
            qc.AddParameter("@Project", project.Id);
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        /// <summary>
        /// Ungrouped counterpart of the span-based group loader. UNGROUPED_WHERE_BLOCK opens the
        /// WHERE clause, and each branch appends its own time or favourite condition plus the
        /// Deleted filter and ordering.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsUngrouped(GoldfishMeasurementLoadingType gmlt, TimeSpan span)
        {
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand qc = new DBCommand(UNGROUPED_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += UNGROUPED_WHERE_BLOCK;
            if (gmlt == GoldfishMeasurementLoadingType.RecentRecorded)
            {
                qc.CommandText += " AND StartTime BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
                // The window runs from today's midnight minus the span to tomorrow's midnight, in
                // local time.
                qc.AddParameter("@Start", DateTime.Now.Date.Subtract(span));
                qc.AddParameter("@End", DateTime.Now.Date.AddDays(1));
            }
            else if (gmlt == GoldfishMeasurementLoadingType.RecentUsed)
            {
                qc.CommandText += " AND LastUsed BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
                qc.AddParameter("@Start", DateTime.Now.Date.Subtract(span));
                qc.AddParameter("@End", DateTime.Now.Date.AddDays(1));
            }
            else if (gmlt == GoldfishMeasurementLoadingType.Favourite)
            {
                // Only ungrouped measurements whose own Favourite flag is set are returned, since
                // no group favourite status applies to them.
                qc.CommandText += " AND Measurement.Favourite = TRUE AND Deleted = FALSE ORDER BY StartTime";
            }
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        /// <summary>
        /// Returns ungrouped measurements recorded with the given instrument, matched against
        /// either instrument column.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsUngrouped(string instrument)
        {
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand qc = new DBCommand(UNGROUPED_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += " WHERE COALESCE(GroupID, 0) = 0 AND (Instrument = @Instrument OR Instrument2 = @Instrument) AND Deleted = FALSE ORDER BY StartTime";
            qc.AddParameter("@Instrument", instrument);
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        /// <summary>
        /// Returns ungrouped measurements whose StartTime falls within the given calendar day, both
        /// midnights included.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsUngrouped(DateTime date)
        {
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand qc = new DBCommand(UNGROUPED_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += " WHERE COALESCE(GroupID, 0) = 0 AND StartTime BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
            qc.AddParameter("@Start", date.Date);
            qc.AddParameter("@End", date.Date.AddDays(1));
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        /// <summary>
        /// Returns ungrouped measurements whose LastUsed falls within the given calendar day, both
        /// midnights included.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsUsedUngrouped(DateTime date)
        {
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand qc = new DBCommand(UNGROUPED_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += " WHERE COALESCE(GroupID, 0) = 0 AND LastUsed BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime";
            qc.AddParameter("@Start", date.Date);
            qc.AddParameter("@End", date.Date.AddDays(1));
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        /// <summary>
        /// Returns every non-deleted measurement of a person, grouped or not, without
        /// GroupedMeasurement wrapping. The rows come from ALL_MEASUREMENT_LOAD_QUERY.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsAll(Person person)
        {
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand qc = new DBCommand(ALL_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += " WHERE Person = @Person AND Deleted = FALSE ORDER BY StartTime";
            qc.AddParameter("@Person", person.Id);
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        /// <summary>
        /// Returns every non-deleted measurement at a place, grouped or not, ordered by StartTime
        /// and left unwrapped.
        /// </summary>
        public IList<GoldfishMeasurement> LoadMeasurementsAll(Place place)
        {
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand qc = new DBCommand(ALL_MEASUREMENT_LOAD_QUERY);
            qc.CommandText += " WHERE Place = @Place AND Deleted = FALSE ORDER BY StartTime";
            qc.AddParameter("@Place", place.Id);
            DBReader reader = conn.ExecuteReader(qc);
            IList<GoldfishMeasurement> results = ReadMeasurements(reader);
            conn.Close();

            return results;
        }

        #endregion
    }
}
