using RestSharp;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using SolvoZo.SMS.Error;

using Newtonsoft.Json.Linq;

namespace SolvoZo.Betta.Instrument
{
    class AssistNowData
    {
        private static readonly byte[] HEADER = { 0xb5, 0x62 };

        /// <summary>
        /// Cache of the last downloaded block in the system temp folder; GetLatest reads it to
        /// build the request and falls back to it when the download fails.
        /// </summary>
        private static readonly string TEMP_FILE = Path.Combine(Path.GetTempPath(), "vendor_gpsassist.dat");

        public DateTime Time { get; private set; }

        public IList<byte[]> All { get; private set; }

        public AssistNowData()
        {
        }

        /// <summary>
        /// Walks the data packet by packet, keeps only packets whose checksum matches, and takes
        /// Time from the first kept packet; if none pass, First throws InvalidOperationException.
        /// </summary>
        public static AssistNowData Parse(byte[] data)
        {
            var entries = new List<(DateTime stamp, byte[] packet)>();
            var pos = 0;
            var start = SeekHeader(data, ref pos);
            do
            {
                // Skips the two header bytes; the next byte, stored as id, sets where the packet
                // ends.
                pos += 2;
                var id = data[pos++];
                pos += 5;
                var year = data[pos++];
                var month = data[pos++];
                var day = data[pos++];
                // Only a date is stored, so the time is fixed at noon; a year byte of 24 gives
                // 2024.
                var stamp = new DateTime(2000 + year, month, day, 12, 0, 0);
                // The next header search starts at the packet start plus id plus 8, so with id 72
                // it starts 80 bytes after start.
                pos = start + id + 8;
                var end = SeekHeader(data, ref pos);

                var packet = new byte[end - start];

                Array.Copy(data, start, packet, 0, packet.Length);

                if (CheckChecksum(packet))
                {
                    entries.Add((stamp, packet));
                }

                // The header found for this packet's end is the start of the next packet.
                start = end;
            }
            while (pos < data.Length);

            return new AssistNowData
            {
                Time = entries.First().stamp,
                All = entries.Select(x => x.packet).ToArray()
            };
        }

        /// <summary>
        /// Returns the index of the first header byte and leaves i just past the header; returns
        /// data.Length when no header remains, so the last packet runs to the end of the data.
        /// </summary>
        private static int SeekHeader(byte[] data, ref int i)
        {
            var last = false;
            while (i < data.Length)
            {
                var b = data[i++];
                if (b == HEADER[0])
                {
                    // A repeated first header byte keeps the flag set, so a second-byte match
                    // right after it still counts.
                    last = true;
                    continue;
                }
                else if (last && b == HEADER[1])
                {
                    return i - 2;
                }
                last = false;
            }
            return data.Length;
        }

        /// <summary>
        /// Two running byte sums over everything between the header and the last two bytes,
        /// wrapping at 256; bytes 01 02 give cka 3 and ckb 4, and these must equal the final two
        /// bytes.
        /// </summary>
        private static bool CheckChecksum(byte[] package)
        {
            byte cka = 0;
            byte ckb = 0;

            // Packets of four bytes or fewer always fail.
            if (package.Length > 4)
            {
                for (int i = 2; i < package.Length - 2; i++)
                {
                    cka += package[i];
                    ckb += cka;
                }

                if (cka == package[package.Length - 2] && ckb == package[package.Length - 1])
                {
                    return true;
                }
            }

            return false;
        }

        public static async Task<byte[]> GetLatest()
        {
            var client = new RestClient("https://gps-assist.example");
            client.UserAgent = "NoiseTools";
            var request = new RestRequest("/GetGpsAssistData", Method.GET);
            request.AddQueryParameter("code", "YOUR_FUNCTION_KEY");

            // Sends the cached block's date so the server can report that the client already has
            // the newest data.
            if (File.Exists(TEMP_FILE))
            {
                var data = File.ReadAllBytes(TEMP_FILE);
                request.AddQueryParameter("time", GetTimeFromDataBlock(data).ToString("o"));
            }

            var response = await client.ExecuteTaskAsync(request);

            if (response.ErrorException != null)
            {
                Logger.Warning(response.ErrorException, "GPS", "AssistNow download failed", null);
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                var json = JObject.Parse(response.Content);
                if (json.Value<string>("status") == "Latest")
                {
                    // For "Latest" the cached file is returned as is.
                    return File.ReadAllBytes(TEMP_FILE);
                }
                else
                {
                    var byt = Convert.FromBase64String(json.Value<string>("data"));
                    File.WriteAllBytes(TEMP_FILE, byt);
                    return byt;
                }
            }

            // After a network error or a non-OK status, the cached file is used if present,
            // otherwise null.
            if (File.Exists(TEMP_FILE))
            {
                return File.ReadAllBytes(TEMP_FILE);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the date from fixed offsets 10 to 12 of the block and, like Parse, sets the time
        /// to noon.
        /// </summary>
        private static DateTime GetTimeFromDataBlock(byte[] data)
        {
            var year = data[10] + 2000;
            var month = data[11];
            var day = data[12];
            var hour = 12;
            var minute = 0;
            var second = 0;
            return new DateTime(year, month, day, hour, minute, second);
        }
    }
}
