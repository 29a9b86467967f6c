using SolvoZo.Betta;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Instrument;

namespace SolvoZo.Goldfish
{
	/// <summary>
	/// A fake Betta.Core to allow the CommsAPI to run correctly
	/// </summary>
	public class FakeCore : Core
	{
		private CommsAPI parentCommsAPI;
		public FakeCore(CommsAPI setAPI)
		{
			parentCommsAPI = setAPI;
			// The empty connection string is only needed to satisfy Core; no database is used.
			dataDBConn = new DBConnection("");
		}

		/// <summary>
		/// Keeps the shared list in step when a meter is disconnected through the core.
		/// </summary>
		public override void Disconnect(SLM instrument, bool refreshRemote = true)
		{
			instrument.Disconnect();
			parentCommsAPI.connectedInstruments.Remove(instrument);
		}
	}
}
