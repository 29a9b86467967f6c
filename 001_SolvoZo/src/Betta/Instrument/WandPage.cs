using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Ibis.Data;

namespace SolvoZo.Betta.Instrument
{
	/// <summary>
	/// One page of the badge's display (wand) in CR120Settings: its layout, the integrator its
	/// title names (1-based, 0 for none) and the values it shows, as the wnd chunk holds them.
	/// A new page shows what the presets (IbisQuickSettings) show with its layout: the
	/// integrator's Leq on a big number, with the dose under a title, and LEdB with the dose
	/// on numbers only.
	/// </summary>
	public class WandPage
	{
		private PageValueType[] values;
		private IList<Integrator> integrators = new List<Integrator>();

		public WandPage()
		{
		}

		/// <summary>A page as the badge holds it; a page of a layout this program does not know is refused.</summary>
		public WandPage(WandDisplayPageSettings settings)
		{
			if (!Enum.IsDefined(typeof(PageTemplate), settings.PageTemplateType) || settings.PageTemplateType == PageTemplate.Disabled
				|| !Enum.IsDefined(typeof(PageTitleType), settings.TitleType))
			{
				throw new InvalidOperationException("Unknown display page layout");
			}
			PageType = settings.PageTemplateType;
			IntegratorNumber = (int)settings.TitleType;
			values = settings.Values;
		}

		public int PageNumber { get; set; }

		public PageTemplate PageType { get; set; }

		public int IntegratorNumber { get; set; }

		/// <summary>The integrators now set (by place; null for a disabled one); the peak and SPL max channels are not shown on pages of their own.</summary>
		public void SetIntegrators(IList<Integrator> integrators, IList<string> peaks, IList<string> splMaxes)
		{
			this.integrators = integrators;
		}

		public WandDisplayPageSettings ToSettings()
		{
			PageTitleType title = PageType == PageTemplate.NumbersOnly ? PageTitleType.None : (PageTitleType)IntegratorNumber;
			return new WandDisplayPageSettings(PageType, title, values ?? DefaultValues());
		}

		private PageValueType[] DefaultValues()
		{
			Integrator integrator = IntegratorNumber > 0 && IntegratorNumber <= integrators.Count ? integrators[IntegratorNumber - 1] : null;
			PageValueType leq = integrator != null && integrator.freqWeighting == FrequencyWeighting.C ? PageValueType.LCeq : PageValueType.LAeq;
			switch (PageType)
			{
				case PageTemplate.BigNumber:
					return new[] { leq };
				case PageTemplate.NumbersAndTitle:
					return new[] { PageValueType.Dose, leq };
				default:
					return new[] { PageValueType.LEdB, PageValueType.Dose };
			}
		}
	}
}
