/*
 * Applies named measurement presets to a settings stream and recovers a preset name from an
 * existing stream. GetList supplies the preset names. Apply first disables every integrator
 * ("in1".."in4") and peak ("pk1", "pk2") chunk, resets the "gen" fields and blanks all display
 * pages in "wnd". It then re-configures only the chunks the chosen preset uses, through the
 * private Set helpers, and calls Flush once. Reverse reads the integrators of enabled chunks, plus
 * the weighting of "pk1", and matches them against the same presets. Any other combination yields
 * the Custom name.
 */
using System.Collections.Generic;

using SolvoZo.Ibis.Data;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.Instrument
{
	public static class IbisQuickSettings
	{
		/// <summary>
		/// Returns a new list on every call, so callers may change it freely. The names must stay
		/// identical to the string literals tested in Apply and returned by Reverse, because
		/// matching is by exact, case-sensitive string equality.
		/// </summary>
		public static IList<string> GetList(bool factory = false)
		{
			List<string> results = new List<string>();

			results.Add("ISO LAeq/LCeq");
			results.Add("OSHA HC/PEL/ACGIH");
			results.Add("OSHA");
			results.Add("MSHA HC/PEL");
			results.Add("ISO LAeq/LZPeak");
			results.Add("LAeq/OSHA Canada");
			// With factory set to true, the last two presets are left out, which gives six names
			// instead of eight. Reverse can still return those two names when a stream already
			// holds their configuration.
			if (!factory)
			{
				results.Add("ISO/OSHA/ACGIH");
				results.Add("OSHA dBA+dBC");
			}

			return results;
		}

		/// <summary>
		/// The reset block always runs before the preset branch, so nothing from the previous
		/// configuration survives unless a preset sets it again. A qs that matches no literal,
		/// including null, falls through to the final else branch. The uk flag only changes the
		/// third display page of the "ISO LAeq/LCeq" preset. Absent chunks are skipped both here
		/// and in the helpers, so no missing key throws.
		/// </summary>
		public static void Apply(string qs, SettingsStream settings, bool uk = false)
		{
			// make sure the default settings are cleared out
			if (settings.Chunks.ContainsKey("in1"))
			{
				// The chunk is cast out of the dictionary, edited and then stored again under the
				// same key. The same cast, edit and store pattern is used for every chunk in this
				// class.
				IntAChunk inChunk = (IntAChunk)settings.Chunks["in1"];
				inChunk.IsEnabled = false;
				settings.Chunks["in1"] = inChunk;
			}
			if (settings.Chunks.ContainsKey("in2"))
			{
				IntAChunk inChunk = (IntAChunk)settings.Chunks["in2"];
				inChunk.IsEnabled = false;
				settings.Chunks["in2"] = inChunk;
			}
			if (settings.Chunks.ContainsKey("in3"))
			{
				IntAChunk inChunk = (IntAChunk)settings.Chunks["in3"];
				inChunk.IsEnabled = false;
				settings.Chunks["in3"] = inChunk;
			}
			if (settings.Chunks.ContainsKey("in4"))
			{
				IntAChunk inChunk = (IntAChunk)settings.Chunks["in4"];
				inChunk.IsEnabled = false;
				settings.Chunks["in4"] = inChunk;
			}
			if (settings.Chunks.ContainsKey("pk1"))
			{
				// PeakAChunk is a value type (Reverse declares it as PeakAChunk?), so the cast
				// yields a copy. Without the store on the next lines, the change would be lost.
				PeakAChunk pkChunk = (PeakAChunk)settings.Chunks["pk1"];
				pkChunk.IsEnabled = false;
				settings.Chunks["pk1"] = pkChunk;
			}
			if (settings.Chunks.ContainsKey("pk2"))
			{
				PeakAChunk pkChunk = (PeakAChunk)settings.Chunks["pk2"];
				pkChunk.IsEnabled = false;
				settings.Chunks["pk2"] = pkChunk;
			}
			if (settings.Chunks.ContainsKey("gen"))
			{
				// The three tamper thresholds and the dose warning integrator are zeroed, and the
				// dose warning level is set back to 100. No preset below touches "gen" again, so
				// these values hold after Apply whatever qs is.
				GenAChunk chunk = (GenAChunk)settings.Chunks["gen"];
				chunk.TamperThresholdX = 0;
				chunk.TamperThresholdY = 0;
				chunk.TamperThresholdZ = 0;
				chunk.DoseWarningIntegrator = 0;
				chunk.DoseWarningLevel = 100;
				settings.Chunks["gen"] = chunk;
			}

			if (settings.Chunks.ContainsKey("wnd"))
			{
                WndAChunk chunk = (WndAChunk)settings.Chunks["wnd"];
				// Every one of the WndAChunk.PAGES pages is blanked first. SetWandPages writes
				// only indices 0 to pages.Length - 1, so with a 4-page preset every page from
				// index 4 onward stays Disabled.
				for (int i = 0; i < WndAChunk.PAGES; ++i)
				{
					chunk.pageSettings[i] = new WandDisplayPageSettings() { PageTemplateType = PageTemplate.Disabled };
				}
				settings.Chunks["wnd"] = chunk;
			}
			// apply QS
			if (qs == "ISO LAeq/LCeq")
			{
				// The max weighting and max time weighting passed here set only the max settings
				// of each integrator. The integrator itself comes from the Integrator value.
				SetIntegratorAndMax(settings, "in1", Integrator.ISO_LAEQ, FrequencyWeighting.A, SPLTimeWeighting.Fast);
				SetIntegratorAndMax(settings, "in2", Integrator.ISO_LCEQ, FrequencyWeighting.C, SPLTimeWeighting.Fast);
				SetPeak(settings, "pk1", FrequencyWeighting.C);

				// The uk variant shows LexTd instead of LCpeak beside LCeq on page index 2.
				// Reverse cannot tell the two variants apart and returns "ISO LAeq/LCeq" for both.
				var page4 = uk == true
					? new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.LexTd, PageValueType.LCeq)
					: new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.LCpeak, PageValueType.LCeq);

				SetWandPages(settings,
					new WandDisplayPageSettings(PageTemplate.Row1, PageTitleType._1, PageValueType.LAeq),
					new WandDisplayPageSettings(PageTemplate.Row1Left2Column1, PageValueType.Dose, PageValueType.LEdB),
					page4,
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._2, PageValueType.Dose100, PageValueType.LCeq));
			}
			else if (qs == "OSHA HC/PEL/ACGIH")
			{
				SetIntegratorAndMax(settings, "in1", Integrator.OSHA_HC, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetIntegratorAndMax(settings, "in2", Integrator.OSHA_PEL, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetIntegratorAndMax(settings, "in3", Integrator.ACGIH, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				// Here in4 holds OSHA_HC_C with an A-weighted max. This fourth integrator is what
				// lets Reverse tell this preset from "OSHA", which places OSHA_HC_C in in3.
				SetIntegratorAndMax(settings, "in4", Integrator.OSHA_HC_C, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetPeak(settings, "pk1", FrequencyWeighting.Z);

				SetWandPages(settings,
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.LAeq, PageValueType.LCmax),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.Dose50, PageValueType.LApeak),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._2, PageValueType.Dose100, PageValueType.LAmax),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._3, PageValueType.Dose200, PageValueType.LAlast),
					new WandDisplayPageSettings(PageTemplate.Row1Left2Column1, PageValueType.LEdB, PageValueType.Dose)
				);
			}
			else if (qs == "OSHA")
			{
				SetIntegratorAndMax(settings, "in1", Integrator.OSHA_HC, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetIntegratorAndMax(settings, "in2", Integrator.OSHA_PEL, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetIntegratorAndMax(settings, "in3", Integrator.OSHA_HC_C, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetPeak(settings, "pk1", FrequencyWeighting.Z);

				SetWandPages(settings,
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.LAeq, PageValueType.LCmax),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.Dose50, PageValueType.LApeak),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._2, PageValueType.Dose100, PageValueType.LAmax),
					new WandDisplayPageSettings(PageTemplate.Row1Left2Column1, PageValueType.LEdB, PageValueType.Dose)
				);
			}
			else if (qs == "MSHA HC/PEL")
			{
				SetIntegratorAndMax(settings, "in1", Integrator.MSHA_HC, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetIntegratorAndMax(settings, "in2", Integrator.MSHA_PEL, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetPeak(settings, "pk1", FrequencyWeighting.Z);

				SetWandPages(settings,
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.LAeq, PageValueType.LCmax),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._2, PageValueType.Dose100, PageValueType.LAmax),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.Dose50, PageValueType.LApeak),
					new WandDisplayPageSettings(PageTemplate.Row1Left2Column1, PageValueType.LEdB, PageValueType.Dose)
				);
			}
			else if (qs == "ISO LAeq/LZPeak")
			{
				// Uses the same two integrators as "ISO LAeq/LCeq", but with an A-weighted max on
				// in2 and a Z-weighted peak. Reverse tells the two apart only by the weighting of
				// pk1.
				SetIntegratorAndMax(settings, "in1", Integrator.ISO_LAEQ, FrequencyWeighting.A, SPLTimeWeighting.Fast);
				SetIntegratorAndMax(settings, "in2", Integrator.ISO_LCEQ, FrequencyWeighting.A, SPLTimeWeighting.Fast);
				SetPeak(settings, "pk1", FrequencyWeighting.Z);

				SetWandPages(settings,
					new WandDisplayPageSettings(PageTemplate.Row1, PageTitleType._1, PageValueType.LAeq),
					new WandDisplayPageSettings(PageTemplate.Row1Left2Column1, PageValueType.Dose, PageValueType.LEdB),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.LCpeak, PageValueType.LCeq),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._2, PageValueType.Dose100, PageValueType.LCeq));
			}
			else if (qs == "LAeq/OSHA Canada")
			{
				// This preset and "ISO/OSHA/ACGIH" both put ISO_LAEQ in in1 and OSHA_HC in in2.
				// Here in3 is left disabled, which is the condition Reverse relies on to tell them
				// apart.
				SetIntegratorAndMax(settings, "in1", Integrator.ISO_LAEQ, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetIntegratorAndMax(settings, "in2", Integrator.OSHA_HC, FrequencyWeighting.C, SPLTimeWeighting.Fast);
				SetPeak(settings, "pk1", FrequencyWeighting.C);

				SetWandPages(settings,
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.LAeq, PageValueType.LexTd),
					new WandDisplayPageSettings(PageTemplate.Row1Left2Column1, PageValueType.Dose, PageValueType.LEdB),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._2, PageValueType.Dose100, PageValueType.LexTc));
			}
			else if (qs == "ISO/OSHA/ACGIH")
			{
				SetIntegratorAndMax(settings, "in1", Integrator.ISO_LAEQ, FrequencyWeighting.A, SPLTimeWeighting.Fast);
				SetIntegratorAndMax(settings, "in2", Integrator.OSHA_HC, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetIntegratorAndMax(settings, "in3", Integrator.OSHA_PEL, FrequencyWeighting.A, SPLTimeWeighting.Fast);
				SetIntegratorAndMax(settings, "in4", Integrator.ACGIH, FrequencyWeighting.A, SPLTimeWeighting.Fast);
				SetPeak(settings, "pk1", FrequencyWeighting.C);
				// This is the only preset that enables pk2, but Reverse does not use pk2's state
				// to identify it.
				SetPeak(settings, "pk2", FrequencyWeighting.Z);

				SetWandPages(settings,
					new WandDisplayPageSettings(PageTemplate.Row1, PageTitleType._1, PageValueType.LAeq),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._2, PageValueType.Dose100, PageValueType.LAmax),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._3, PageValueType.Dose200, PageValueType.LAlast),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._4, PageValueType.Doseact, PageValueType.LZpeak),
					new WandDisplayPageSettings(PageTemplate.Row1Left2Column1, PageValueType.Lex8h, PageValueType.Dose));
			}
			else if (qs == "OSHA dBA+dBC")
			{
				SetIntegratorAndMax(settings, "in1", Integrator.OSHA_HC, FrequencyWeighting.A, SPLTimeWeighting.Slow);
				SetIntegratorAndMax(settings, "in2", Integrator.OSHA_HC_C, FrequencyWeighting.C, SPLTimeWeighting.Slow);
				SetPeak(settings, "pk1", FrequencyWeighting.Z);

				SetWandPages(settings,
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.LAeq, PageValueType.LCmax),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._2, PageValueType.Dose100, PageValueType.LAmax),
					new WandDisplayPageSettings(PageTemplate.Row2Left2Column1, PageTitleType._1, PageValueType.Dose50, PageValueType.LApeak),
					new WandDisplayPageSettings(PageTemplate.Row1Left2Column1, PageValueType.LEdB, PageValueType.Dose));
			}
			else
			{
				// The fallback enables only in1 and pk1. Reverse on the result finds in2 disabled
				// (peak is null), so no preset condition matches and it returns Custom.
				SetIntegratorAndMax(settings, "in1", Integrator.ISO_LAEQ, FrequencyWeighting.A, SPLTimeWeighting.Fast);
				SetPeak(settings, "pk1", FrequencyWeighting.C);
				SetWandPages(settings,
					new WandDisplayPageSettings(PageTemplate.Row1, PageTitleType._1, PageValueType.LAeq),
					new WandDisplayPageSettings(PageTemplate.Row1Left2Column1, PageValueType.LEdB, PageValueType.Dose));
			}

			// Flush is called once, after every chunk edit and the preset branch have finished.
			settings.Flush();
		}

		/// <summary>
		/// The integrator's own settings come from FromIntegratorObject. The time history rate is
		/// always forced to one second, and the max weightings are set from the arguments. If the
		/// key is missing, nothing happens.
		/// </summary>
		private static void SetIntegratorAndMax(SettingsStream settings, string chunk, Integrator integrator, FrequencyWeighting maxFW, SPLTimeWeighting maxTW)
		{
			if (settings.Chunks.ContainsKey(chunk))
			{
				IntAChunk inChunk = (IntAChunk)settings.Chunks[chunk];
				inChunk.FromIntegratorObject(integrator);
				inChunk.timeHistoryRate = TimeHistoryRate.OneSecond;
				inChunk.maxFreqWeighting = maxFW;
				inChunk.maxTimeWeighting = maxTW;
				settings.Chunks[chunk] = inChunk;
			}
		}

		/// <summary>
		/// Sets the weighting and a one-second time history rate, then stores the copy back. A
		/// missing key is ignored.
		/// </summary>
		private static void SetPeak(SettingsStream settings, string chunk, FrequencyWeighting fw)
		{
			if (settings.Chunks.ContainsKey(chunk))
			{
				PeakAChunk pkChunk = (PeakAChunk)settings.Chunks[chunk];
				pkChunk.FreqWeighting = fw;
				pkChunk.TimeHistoryRate = TimeHistoryRate.OneSecond;
				settings.Chunks[chunk] = pkChunk;
			}
		}

		/// <summary>
		/// pages[i] goes to page slot i, in the order the arguments are given. Apply has already
		/// blanked every slot this call does not overwrite.
		/// </summary>
		private static void SetWandPages(SettingsStream settings, params WandDisplayPageSettings[] pages)
		{
			if (settings.Chunks.ContainsKey("wnd"))
			{
                WndAChunk chunk = (WndAChunk)settings.Chunks["wnd"];
				for (int i = 0; i < pages.Length; ++i)
				{
					chunk.pageSettings[i] = pages[i];
				}
				settings.Chunks["wnd"] = chunk;
			}
		}

		/// <summary>
		/// Returns one of the preset names when the enabled chunks match that preset, and otherwise
		/// returns the Custom name. A chunk that is missing or disabled leaves its variable null,
		/// so its comparison fails unless a test expects null.
		/// </summary>
		public static string Reverse(SettingsStream settings)
		{
			Integrator intg = null;
			Integrator peak = null;
			Integrator dose = null;
			Integrator lexd = null;
			// This stays null unless pk1 exists and is enabled. The HasValue tests below guard the
			// access to FreqWeighting.
			PeakAChunk? p1 = null;

			if (settings.Chunks.ContainsKey("in1"))
			{
				IntAChunk chunk = (IntAChunk)settings.Chunks["in1"];
				if (chunk.IsEnabled)
				{
					intg = chunk.ToIntegratorObject();
					string type = chunk.SPLTypeString;
				}
			}
			if (settings.Chunks.ContainsKey("in2"))
			{
				IntAChunk chunk = (IntAChunk)settings.Chunks["in2"];
				if (chunk.IsEnabled)
				{
					peak = chunk.ToIntegratorObject();
					string type = chunk.SPLTypeString;
				}
			}
			if (settings.Chunks.ContainsKey("in3"))
			{
				IntAChunk chunk = (IntAChunk)settings.Chunks["in3"];
				if (chunk.IsEnabled)
				{
					dose = chunk.ToIntegratorObject();
					string type = chunk.SPLTypeString;
				}
			}
			if (settings.Chunks.ContainsKey("in4"))
			{
				IntAChunk chunk = (IntAChunk)settings.Chunks["in4"];
				if (chunk.IsEnabled)
				{
					lexd = chunk.ToIntegratorObject();
					string type = chunk.SPLTypeString;
				}
			}
			if (settings.Chunks.ContainsKey("pk1"))
			{
				PeakAChunk chunk = (PeakAChunk)settings.Chunks["pk1"];
				if (chunk.IsEnabled)
				{
					p1 = chunk;
				}
			}
			if (settings.Chunks.ContainsKey("pk2"))
			{
				bool enabled = ((PeakAChunk)settings.Chunks["pk2"]).IsEnabled;
			}

			// The tests are tried in order and the first match wins. For example, "OSHA
			// HC/PEL/ACGIH" and "OSHA" differ in the dose integrator (ACGIH versus OSHA_HC_C), so
			// their order does not affect the outcome. With pk1 disabled, neither ISO test can
			// match, and an ISO_LAEQ/ISO_LCEQ pair falls through to Custom.
			if (intg == Integrator.ISO_LAEQ && peak == Integrator.ISO_LCEQ && p1.HasValue && p1.Value.FreqWeighting == FrequencyWeighting.C)
			{
				return "ISO LAeq/LCeq";
			}
			else if (intg == Integrator.OSHA_HC && peak == Integrator.OSHA_PEL && dose == Integrator.ACGIH && lexd == Integrator.OSHA_HC_C)
			{
				return "OSHA HC/PEL/ACGIH";
			}
			else if (intg == Integrator.OSHA_HC && peak == Integrator.OSHA_PEL && dose == Integrator.OSHA_HC_C)
			{
				return "OSHA";
			}
			else if (intg == Integrator.MSHA_HC && peak == Integrator.MSHA_PEL)
			{
				return "MSHA HC/PEL";
			}
			else if (intg == Integrator.ISO_LAEQ && peak == Integrator.ISO_LCEQ && p1.HasValue && p1.Value.FreqWeighting == FrequencyWeighting.Z)
			{
				return "ISO LAeq/LZPeak";
			}
			else if (intg == Integrator.ISO_LAEQ && peak == Integrator.OSHA_HC && dose == null)
			{
				return "LAeq/OSHA Canada";
			}
			else if (intg == Integrator.ISO_LAEQ && peak == Integrator.OSHA_HC && dose == Integrator.OSHA_PEL && lexd == Integrator.ACGIH)
			{
				return "ISO/OSHA/ACGIH";
			}
			else if (intg == Integrator.OSHA_HC && peak == Integrator.OSHA_HC_C)
			{
				return "OSHA dBA+dBC";
			}

			// This name is returned for any configuration the preset tests above do not cover,
			// including the result of Apply's fallback branch.
			return Goldfish.Languages.Language.Custom;
		}
	}
}
