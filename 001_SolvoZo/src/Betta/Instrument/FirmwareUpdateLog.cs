using System;
using System.Runtime.InteropServices;
using SolvoZo.Betta.GFData;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// The record of one firmware update as the instrument keeps it in its audit store and as the
    /// program sends it (SLM.LogFirmwareUpdate): the time, the versions before and after for the
    /// application, the signal processor, the backup and the boot loader, how many blocks of each
    /// were written, who uploaded it and how it ended. Times are seconds since ChunkReader.Epoch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FirmwareUpdateLog
    {
        uint time;
        ushort fromAppMajor, fromAppMinor, fromAppBuild;
        ushort fromSharcMajor, fromSharcMinor, fromSharcBuild;
        int fromBackup;
        int fromBootloader;
        ushort toAppMajor, toAppMinor, toAppBuild;
        ushort toSharcMajor, toSharcMinor, toSharcBuild;
        int toBackup;
        int toBootloader;
        int countApplication;
        int countSharc;
        int countBackup;
        int countBootloader;
        byte uploader;
        byte status;

        public FirmwareUpdateLog(DateTime time, Version fromVersion, Version fromSharc, int fromBackup, int fromBootloader,
            Version toVersion, Version toSharc, int toBackup, int toBootloader, int countApplication, int countSharc,
            int countBackup, int countBootloader, FirmwareUploader uploader, FirmwareUpdateStatus status)
        {
            this.time = (uint)Math.Max(0, (time - ChunkReader.Epoch).TotalSeconds);
            Split(fromVersion, out this.fromAppMajor, out this.fromAppMinor, out this.fromAppBuild);
            Split(fromSharc, out this.fromSharcMajor, out this.fromSharcMinor, out this.fromSharcBuild);
            this.fromBackup = fromBackup;
            this.fromBootloader = fromBootloader;
            Split(toVersion, out this.toAppMajor, out this.toAppMinor, out this.toAppBuild);
            Split(toSharc, out this.toSharcMajor, out this.toSharcMinor, out this.toSharcBuild);
            this.toBackup = toBackup;
            this.toBootloader = toBootloader;
            this.countApplication = countApplication;
            this.countSharc = countSharc;
            this.countBackup = countBackup;
            this.countBootloader = countBootloader;
            this.uploader = (byte)uploader;
            this.status = (byte)status;
        }

        public DateTime Time
        {
            get { return ChunkReader.Epoch.AddSeconds(time); }
        }

        /// <summary>The application version the update installed.</summary>
        public Version ToVersion_Application
        {
            get { return new Version(toAppMajor, toAppMinor, toAppBuild); }
        }

        private static void Split(Version version, out ushort major, out ushort minor, out ushort build)
        {
            major = version == null ? (ushort)0 : (ushort)Math.Max(0, version.Major);
            minor = version == null ? (ushort)0 : (ushort)Math.Max(0, version.Minor);
            build = version == null ? (ushort)0 : (ushort)Math.Max(0, version.Build);
        }
    }
}
