/*
 * Reads an instrument overview file and turns its chunk records into entries in the caller's
 * measurement list. One loop walks the file's content in order. Sequence records (OvsA) set up
 * calibration and settings. Result records (OvrA) are checked against that state, given a type
 * label and handed to ProcessChunks. Calibration records (OvcA) can replace the calibration and go
 * to ProcessCalRecordChunks. Because state is carried forward, a result record only works after a
 * sequence record that comes before it in the file.
 */
using SolvoZo.API;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using SolvoZo.SMS;
using SolvoZo.SMS.Error;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace SolvoZo.Betta.Instrument
{
    partial class TALNERIA : SLM, IInstrument
    {
        private void ProcessOverviewFile(List<Measurement> measurements, string file)
        {
            // Evaluate data file, we need some more info for processing 

            OverviewStream overview;
            // A cached file is opened read-only at once; any other file is opened through
            // RetryOpen.
            if (IsFileCached(file))
                overview = new OverviewStream(file, FileAccess.Read);
            else
                overview = RetryOpen<OverviewStream>(file);
            overview.Dispose();

            // These locals hold their values across loop passes, so each later OvrA record uses
            // the most recent values found. A key that is missing from a later OvsA record keeps
            // the value from an earlier one, because nothing is reset.
            CalAChunk calibration = null;
            LnAChunk settings = null;
            LnAChunk settings2 = null;
            IntUserA integrator2 = null;
            IntUserA integrator3 = null;
            TonAChunk toneSettings = null;
            MovAChunk movAvgSettings = null;

            // Set by the first OvsA record and never cleared, so every OvrA record seen before any
            // OvsA record is skipped.
            bool bFoundSequence = false;

            foreach (object o in overview.Content)
            {
                if (o is OvsAChunk)
                {
                    OvsAChunk ovs = (OvsAChunk)o;

                    if (ovs.Chunks.ContainsKey("cal"))
                        calibration = (CalAChunk)ovs.Chunks["cal"];

                    if (ovs.Chunks.ContainsKey("ln "))
                        settings = (LnAChunk)ovs.Chunks["ln "];

                    if (ovs.Chunks.ContainsKey("ln2"))
                        settings2 = (LnAChunk)ovs.Chunks["ln2"];

                    if (ovs.Chunks.ContainsKey("it2"))
                        integrator2 = (IntUserA)ovs.Chunks["it2"];

                    if (ovs.Chunks.ContainsKey("it3"))
                        integrator3 = (IntUserA)ovs.Chunks["it3"];

                    if (ovs.Chunks.ContainsKey("ton"))
                        toneSettings = (TonAChunk)ovs.Chunks["ton"];

                    if (ovs.Chunks.ContainsKey("mov"))
                        movAvgSettings = (MovAChunk)ovs.Chunks["mov"];

                    bFoundSequence = true;
                }
                else if (o is OvrAChunk)
                {
                    // A result record is skipped if no sequence record has been seen. It is also
                    // skipped if there is no calibration, unless the instrument is Invictus, which
                    // may go on without one.
                    if ((calibration == null && !IsInvictus) || !bFoundSequence)
                    {
                        Logger.Warning(LOGGER_CATEGORY_WARNING, "Got OvrA Chunk but no previous OvsA Chunk, or no valid cal chunk. Skipping Measurement.",
                            string.Format("File: {0}", file));
                    }
                    else
                    {
                        OvrAChunk ovr = (OvrAChunk)o;
                        string type = "Basic";

                        // The sequence number and duration are cast to int; friendlyMeasNumber
                        // stays 0 unless the sequence is the SeqC variant that carries a
                        // measurement number.
                        int seqNum = (int)ovr.Sequence.sequenceNumber;
                        DateTime start = ovr.Sequence.StartTime;
                        int dur = (int)ovr.Sequence.duration;
                        int friendlyMeasNumber = 0;

                        if (ovr.Sequence is SeqCChunk)
                            friendlyMeasNumber = ((SeqCChunk)ovr.Sequence).MeasurementNumber;

                        SeqAChunk sequence = ovr.Sequence;

                        // The "spo" chunk is read without a presence check, unlike the optional
                        // chunks below, which stay null when absent.
                        SpOAChunk splOverall = (SpOAChunk)ovr.Chunks["spo"];
                        LnOAChunk lnOverall = null;
                        PosAChunk gps = null;
                        LqOAChunk leqOverall = null;
                        PkOAChunk peakOverall = null;
                        OcOAChunk octaveOverall = null;
                        Oc3AChunk thirdOctaveOverall = null;
                        SnsAChunk sensor = null;
                        OrdAChunk order = null;
                        WetAChunk weatherChunk = null;
                        MaOAChunk movAvgOverall = null;

                        // if there is a tag present and measurement is NOT finished, disregard it
                        if (!ovr.Chunks.ContainsKey("tag") || (ovr.Chunks.ContainsKey("tag") && ((TagAChunk)ovr.Chunks["tag"]).IsMeasurementFinished))
                        {
                            if (ovr.Chunks.ContainsKey("lno"))
                                lnOverall = (LnOAChunk)ovr.Chunks["lno"];

                            if (ovr.Chunks.ContainsKey("pos"))
                                gps = (PosAChunk)ovr.Chunks["pos"];

                            if (ovr.Chunks.ContainsKey("sns"))
                                sensor = (SnsAChunk)ovr.Chunks["sns"];

                            if (ovr.Chunks.ContainsKey("lqo"))
                                leqOverall = (LqOAChunk)ovr.Chunks["lqo"];

                            if (ovr.Chunks.ContainsKey("pko"))
                                peakOverall = (PkOAChunk)ovr.Chunks["pko"];

                            if (ovr.Chunks.ContainsKey("oco"))
                            {
                                octaveOverall = (OcOAChunk)ovr.Chunks["oco"];
                                type = "Octave";
                            }
                            // This check comes after the octave one, so a record holding both
                            // "oco" and "oc3" is labelled "ThirdOctave".
                            if (ovr.Chunks.ContainsKey("oc3"))
                            {
                                thirdOctaveOverall = (Oc3AChunk)ovr.Chunks["oc3"];
                                type = "ThirdOctave";
                            }

                            if (ovr.Chunks.ContainsKey("tag"))
                            {
                                TagAChunk tag = (TagAChunk)ovr.Chunks["tag"];

                                // The audio flag adds to a spectral label and replaces "Basic".
                                // For example, "Octave" becomes "OctaveAudio", and "Basic" becomes
                                // "Audio".
                                if (tag.IsMeasurementAudio)
                                {
                                    if (type == "Octave" || type == "ThirdOctave")
                                        type += "Audio";
                                    else
                                        type = "Audio";
                                }

                                // The voice-tag suffix goes onto whatever label exists at this
                                // point. For example, a third-octave audio record ends up as
                                // "ThirdOctaveAudioVT", and a plain tagged record becomes
                                // "BasicVT".
                                if (tag.IsVoiceTag)
                                    type += "VT";
                            }

                            if (ovr.Chunks.ContainsKey("ord"))
                                order = (OrdAChunk)ovr.Chunks["ord"];

                            if (ovr.Chunks.ContainsKey("wet"))
                                weatherChunk = (WetAChunk)ovr.Chunks["wet"];

                            if (ovr.Chunks.ContainsKey("mao"))
                                movAvgOverall = (MaOAChunk)ovr.Chunks["mao"];

                            // NOTE: Invictus doesn't require Cal/adjust zero bug.
                            // at least the Cal-sample is free of the bug (= part of zero). It's
                            // the rest which is corrupted, in the 2s/calculation interval 0-100ms.
                            // Data versionig: Audio a,b,d,e,f. Vector a,b,e,f. Zero a.
                            bool zeroBugFound = overview.DataChunkVersion == "a" || !IsInvictus;

                            // The literal false sits in the slot where ProcessChunksForceStoreCal
                            // passes its own zeroBugFound value, and the computed flag goes last.
                            // A non-Invictus device always gets true here. An Invictus device gets
                            // true only when the data chunk version is "a", so version "b" gives
                            // false.
                            ProcessChunks(measurements, type, start, dur, seqNum, friendlyMeasNumber, sequence,
                                          calibration, splOverall, lnOverall, settings, settings2, toneSettings, gps, sensor, leqOverall, peakOverall, integrator2, integrator3,
                                          octaveOverall, thirdOctaveOverall, order, weatherChunk, movAvgOverall, movAvgSettings, false, zeroBugFound);
                        }
                    }
                }
                else if (o is OvcAChunk)
                {
                    // These two are reset for each calibration record, unlike the calibration
                    // itself.
                    IpiAChunk ipi = null;
                    IcrAChunk icr = null;

                    OvcAChunk ovc = (OvcAChunk)o;

                    // This updates the shared calibration, so OvrA records later in the file use
                    // the calibration from this record.
                    if (ovc.Chunks.ContainsKey("cal"))
                        calibration = (CalAChunk)ovc.Chunks["cal"];

                    if (ovc.Chunks.ContainsKey("ipi"))
                        ipi = (IpiAChunk)ovc.Chunks["ipi"];

                    if (ovc.Chunks.ContainsKey("icr"))
                        icr = (IcrAChunk)ovc.Chunks["icr"];

                    // Calibration records go to ProcessCalRecordChunks even when calibration, icr
                    // or ipi is still null.
                    ProcessCalRecordChunks(measurements, calibration, icr, ipi);
                }
            }
        }

        // Force storing calibration chunks (i.e. from Laeq instrument) as CalMeasurement.
        // They will be disregarded later by CR205
        private void ProcessChunksForceStoreCal(List<Measurement> measurements, string type, DateTime start, int duration, int sequenceNum, int friendlyMeasNumber, SeqAChunk sequence, CalAChunk calibration, SpOAChunk splOverall, LnOAChunk lnOverall, LnAChunk lnSettings, LnAChunk ln2Settings, TonAChunk toneSettings, PosAChunk gps, SnsAChunk sensor, LqOAChunk leqOverall, PkOAChunk peakOverall, IntUserA integrator2, IntUserA integrator3, OcOAChunk octaveOverall, Oc3AChunk thirdOctaveOverall, OrdAChunk order, WetAChunk weatherChunk, MaOAChunk movAvgOverall, MovAChunk movAvgSettings, bool zeroBugFound)
        {
            // All arguments are forwarded in the same order. The caller's zeroBugFound fills the
            // slot that ProcessOverviewFile sets to false, and true fills the final slot.
            ProcessChunks(measurements, type, start, duration, sequenceNum, friendlyMeasNumber, sequence,
                calibration, splOverall, lnOverall, lnSettings, ln2Settings, toneSettings, gps, sensor, leqOverall, peakOverall, integrator2, integrator3,
                octaveOverall, thirdOctaveOverall, order, weatherChunk, movAvgOverall, movAvgSettings, zeroBugFound, true);
        }
    }
}
