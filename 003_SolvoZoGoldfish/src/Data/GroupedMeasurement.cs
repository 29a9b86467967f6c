/*
 * Pairs one measurement with one group, so a single measurement can appear under several groups,
 * each pairing being its own object. Almost every member forwards to the wrapped measurement, so
 * reads and writes through any wrapper land on that shared instance. Because the loading steps
 * also forward, GoldfishGroup.LoadDetails given a wrapper loads data into the wrapped measurement.
 * Only the Group, equality, hashing and the audit result belong to the wrapper itself. Audit stays
 * null until CheckAudit finds an audit record.
 */
using System;
using System.Collections.Generic;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;

namespace SolvoZo.Goldfish.Data
{
    public class GroupedMeasurement : GoldfishMeasurement
{
    /// <summary>
    /// Group held by this wrapper alone; Groups, by contrast, comes from the wrapped measurement.
    /// </summary>
    private GoldfishGroup group;
    private GoldfishMeasurement measurement;
    /// <summary>
    /// Null until CheckAudit finds a matching audit record; after that, true or false.
    /// </summary>
    private bool? auditVerified;

    /// <summary>
    /// Neither argument is checked for null, yet Equals and GetHashCode dereference both.
    /// </summary>
    public GroupedMeasurement(GoldfishMeasurement meas, GoldfishGroup group)
    {
        this.measurement = meas;
        this.group = group;
    }

    /// <summary>
    /// Setting this changes only this wrapper's group and leaves the wrapped measurement untouched.
    /// </summary>
    public override GoldfishGroup Group
    {
        get
        {
            return group;
        }
        set
        {
            group = value;
        }
    }

    /// <summary>
    /// Combines both hashes with bitwise OR: hashes 5 and 3 give 7. Two wrappers that are equal
    /// have equal parts, so they hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return measurement.GetHashCode() | group.GetHashCode();
    }

    /// <summary>
    /// Another wrapper matches only if both its measurement and its group are equal, with groups
    /// compared by Id. Any other object is compared against the wrapped measurement, so a wrapper
    /// can equal the plain measurement it wraps.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is GroupedMeasurement)
        {
            GroupedMeasurement grp = (GroupedMeasurement)obj;

            return measurement.Equals(grp.measurement) && group.Equals(grp.group);
        }
        else
        {
            return (measurement.Equals(obj));
        }
    }

    public override int CalibrationAfter
    {
        get
        {
            return measurement.CalibrationAfter;
        }
    }

    public override int CalibrationBefore
    {
        get
        {
            return measurement.CalibrationBefore;
        }
    }

    public override IList<SolvoZo.Betta.Data.Calculation.Integrator> Integrators
    {
        get
        {
            return measurement.Integrators;
        }
    }

    /// <summary>
    /// Detail and IsDetailLoaded both read the wrapped measurement, so once that measurement is
    /// loaded, GoldfishGroup.LoadDetails skips every wrapper around it.
    /// </summary>
    public override IDictionary<string, AcousticValue> Detail
    {
        get
        {
            return measurement.Detail;
        }
    }

    public override bool IsDetailLoaded
    {
        get
        {
            return measurement.IsDetailLoaded;
        }
    }

    public override AcousticValue[] Lns
    {
        get
        {
            return measurement.Lns;
        }
    }

    /// <summary>
    /// Raises the event on this wrapper through its own base-class logic, not on the wrapped
    /// measurement.
    /// </summary>
    protected override void InvokePropertyChanged(string name)
    {
        base.InvokePropertyChanged(name);
    }

    /// <summary>
    /// Looks up an audit record by the wrapped measurement's instrument, start time and duration.
    /// With no record, auditVerified keeps its previous value; with one, it becomes true only if
    /// every check below passes, and false on the first mismatch.
    /// </summary>
    public void CheckAudit(GoldfishCore core)
    {
        SolvoZo.Goldfish.Instrument.AuditStore.ASMeasurement? result = SolvoZo.Goldfish.Instrument.AuditStore.CheckMeasurement(core, measurement.Instrument, measurement.StartTime, measurement.Duration);

        if (result.HasValue)
        {
            SolvoZo.Goldfish.Instrument.AuditStore.ASMeasurement meas = result.Value;

            // Durations are truncated to whole seconds before comparing, so 60.9 s and 60.2 s both
            // count as 60 and pass.
            if (((int)measurement.Duration.TotalSeconds) == ((int)meas.Duration.TotalSeconds))
            {
                if (SolvoZo.Goldfish.Instrument.AuditStore.AlmostEqual(ValueHelper.ToSingle(measurement.GetValue("LAeq")), meas.LAeq))
                {
                    if (SolvoZo.Goldfish.Instrument.AuditStore.AlmostEqual(ValueHelper.ToSingle(measurement.GetValue("LCPeak")), meas.LCPeak))
                    {
                        if (SolvoZo.Goldfish.Instrument.AuditStore.AlmostEqual(ValueHelper.ToSingle(measurement.GetValue("LAFMax")), meas.LAFMax))
                        {
                            // The stored Ln3 value is checked against the record's L10, and Ln5
                            // against its L90, each through AlmostEqual after
                            // ValueHelper.ToSingle.
                            if (SolvoZo.Goldfish.Instrument.AuditStore.AlmostEqual(ValueHelper.ToSingle(measurement.GetValue("Ln3")), meas.L10))
                            {
                                if (SolvoZo.Goldfish.Instrument.AuditStore.AlmostEqual(ValueHelper.ToSingle(measurement.GetValue("Ln5")), meas.L90))
                                {
                                    auditVerified = true;
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            // Reached after any failed comparison, since the only success path returns early.
            auditVerified = false;
        }
    }

    public bool? Audit
    {
        get
        {
            return auditVerified;
        }
    }

    /// <summary>
    /// Setters such as this one write to the wrapped measurement, so the change is seen by the
    /// measurement itself and by every wrapper around it.
    /// </summary>
    public override System.DateTime StartTime
    {
        get
        {
            return measurement.StartTime;
        }

        set
        {
            measurement.StartTime = value;
        }
    }

    public override DateTime EndTime
    {
        get
        {
            return measurement.EndTime;
        }

        set
        {
            measurement.EndTime = value;
        }
    }

    public override System.TimeSpan IntegrationDuration
    {
        get
        {
            return measurement.IntegrationDuration;
        }

        set
        {
            measurement.IntegrationDuration = value;
        }
    }

    public override bool Favourite
    {
        get
        {
            return measurement.Favourite;
        }
        set
        {
            measurement.Favourite = value;
        }
    }

    /// <summary>
    /// Forwards the measurement's own group list, unlike Group, which is set per wrapper.
    /// </summary>
    public override List<GoldfishGroup> Groups
    {
        get
        {
            return measurement.Groups;
        }
    }

    public override bool HasVoiceTag
    {
        get
        {
            return measurement.HasVoiceTag;
        }

        set
        {
            measurement.HasVoiceTag = value;
        }
    }

    public override int Id
    {
        get
        {
            return measurement.Id;
        }

        set
        {
            measurement.Id = value;
        }
    }

    public override string Instrument
    {
        get
        {
            return measurement.Instrument;
        }

        set
        {
            measurement.Instrument = value;
        }
    }

    public override string Instrument2
    {
        get
        {
            return measurement.Instrument2;
        }

        set
        {
            measurement.Instrument2 = value;
        }
    }

    public override string InstrumentType
    {
        get
        {
            return measurement.InstrumentType;
        }

        set
        {
            measurement.InstrumentType = value;
        }
    }

    public override DateTime LastFactoryCalibration
    {
        get
        {
            return measurement.LastFactoryCalibration;
        }
    }

    /// <summary>
    /// Tab width is stored on the wrapped measurement, so all wrappers of one measurement share a
    /// single width.
    /// </summary>
    public override double MaxTabWidth
    {
        get
        {
            return measurement.MaxTabWidth;
        }

        set
        {
            measurement.MaxTabWidth = value;
        }
    }

    public override string Name
    {
        get
        {
            return measurement.Name;
        }

        set
        {
            measurement.Name = value;
        }
    }

    public override string Notes
    {
        get
        {
            return measurement.Notes;
        }

        set
        {
            measurement.Notes = value;
        }
    }

    public override string OldName
    {
        get
        {
            return measurement.OldName;
        }

        set
        {
            measurement.OldName = value;
        }
    }

    public override bool Overload
    {
        get
        {
            return measurement.Overload;
        }
    }

    public override Person Person
    {
        get
        {
            return measurement.Person;
        }

        set
        {
            measurement.Person = value;
        }
    }

    public override byte[] Picture
    {
        get
        {
            return measurement.Picture;
        }

        set
        {
            measurement.Picture = value;
        }
    }

    public override Place Place
    {
        get
        {
            return measurement.Place;
        }

        set
        {
            measurement.Place = value;
        }
    }

    public override System.Windows.Media.ImageSource Preview
    {
        get
        {
            return measurement.Preview;
        }
    }


    public override Project Project
    {
        get
        {
            return measurement.Project;
        }

        set
        {
            measurement.Project = value;
        }
    }

    public override bool Show2DecimalPlaces
    {
        get
        {
            return measurement.Show2DecimalPlaces;
        }

        set
        {
            measurement.Show2DecimalPlaces = value;
        }
    }

    public override int SnippletCount
    {
        get
        {
            return measurement.SnippletCount;
        }
    }

    public override bool HasAudio
    {
        get
        {
            return measurement.HasAudio;
        }
    }

    /// <summary>
    /// Forwarded so that GoldfishGroup.LoadDetails, which calls this on whatever objects it is
    /// given, stores the audio count on the wrapped measurement.
    /// </summary>
    internal override void SetSnippletCount(int count)
    {
        measurement.SetSnippletCount(count);
    }

    public override GoldfishMeasurementType Type
    {
        get
        {
            return measurement.Type;
        }

        set
        {
            measurement.Type = value;
        }
    }

    public override int SequenceNum
    {
        get
        {
            return measurement.SequenceNum;
        }

        set
        {
            measurement.SequenceNum = value;
        }
    }

    public override string ParameterData
    {
        get
        {
            return measurement.ParameterData;
        }
    }

    public override SolvoZo.Betta.Data.GpsPosition Position
    {
        get
        {
            return measurement.Position;
        }

        set
        {
            measurement.Position = value;
        }
    }

    public override HearingDefender SelectedDefender
    {
        get
        {
            return measurement.SelectedDefender;
        }

        set
        {
            measurement.SelectedDefender = value;
        }
    }

    internal override string DefenderString
    {
        get
        {
            return measurement.DefenderString;
        }

        set
        {
            measurement.DefenderString = value;
        }
    }


    /// <summary>
    /// Read-only status values such as this one and LowBattery come straight from the wrapped
    /// measurement, and the wrapper offers no setter for them.
    /// </summary>
    public override bool DownloadFinalised
    {
        get
        {
            return measurement.DownloadFinalised;
        }
    }

    public override bool LowBattery
    {
        get
        {
            return measurement.LowBattery;
        }
    }

    public override string AttachedFileName
    {
        get
        {
            return measurement.AttachedFileName;
        }
    }

    public override List<Marker> GetTHAudioMarkers(SolvoZo.Betta.Core core, bool forceReload = false)
    {
        return measurement.GetTHAudioMarkers(core, forceReload);
    }

    public override DateTime? LastModified
    {
        get
        {
            return measurement.LastModified;
        }

        set
        {
            measurement.LastModified = value;
        }
    }

    /// <summary>
    /// Delegates entirely; any opening or closing of the connection is left to the wrapped
    /// measurement's method.
    /// </summary>
    public override void LoadDetails(DBConnection connection)
    {
        measurement.LoadDetails(connection);
    }

    /// <summary>
    /// GoldfishGroup.LoadDetails calls these three reading steps in turn, and all of them forward,
    /// so the flag returned here is produced by the wrapped measurement and later handed back to
    /// it.
    /// </summary>
    internal override bool ReadMeasurementValues(DBReader reader)
    {
        return measurement.ReadMeasurementValues(reader);
    }

    internal override void ReadDetailValue(bool noOverload, string name, string value, string units, string parameterData)
    {
        measurement.ReadDetailValue(noOverload, name, value, units, parameterData);
    }

    internal override void PreCalculateExtraValues()
    {
        measurement.PreCalculateExtraValues();
    }

    /// <summary>
    /// Picture and preview loading also go to the wrapped measurement, whose Picture and Preview
    /// the wrapper then returns.
    /// </summary>
    public override void LoadPicture(DBConnection connection)
    {
        measurement.LoadPicture(connection);
    }

    public override void LoadPreview(DBConnection connection)
    {
        measurement.LoadPreview(connection);
    }
}
}
