using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Instrument;
using SolvoZo.SMS.Error;

namespace SolvoZo.Goldfish
{
    public partial class GoldfishCore
    {
        /// <summary>
        /// The containers (docks, hubs) in which instruments are found, kept while they hold any.
        /// </summary>
        public List<InstrumentContainer> InstrumentContainers { get; } = new List<InstrumentContainer>();

        /// <summary>
        /// Asks the instrument directory (the lookup address in the settings) where the given
        /// instruments can be reached: their serials go as a JSON array, the answer is a JSON array
        /// of the instruments found with their addresses, keys and the time of their last update.
        /// An unreachable directory or an answer that can't be read gives none.
        /// </summary>
        private IList<RemoteInstrument> ODLookup(IList<RemoteInstrument> instruments)
        {
            var serials = new List<string>();
            foreach (RemoteInstrument instrument in instruments)
                serials.Add(instrument.serial);

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.optimusDynamicLookup);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 10000;
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(serials));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return JsonConvert.DeserializeObject<List<RemoteInstrument>>(reader.ReadToEnd()) ?? new List<RemoteInstrument>();
                }
            }
            catch (Exception ex) when (ex is WebException || ex is JsonException || ex is IOException || ex is UriFormatException || ex is NotSupportedException)
            {
                Logger.Warning(ex, "GoldfishCore.Warning", "Instrument lookup failed", this.optimusDynamicLookup);
                return new List<RemoteInstrument>();
            }
        }
    }
}
