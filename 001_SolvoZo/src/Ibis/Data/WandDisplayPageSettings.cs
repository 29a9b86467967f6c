using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SolvoZo.Ibis.Data
{
	/// <summary>
	/// One page of the display (wand), as the wnd chunk of the settings holds five of them: the
	/// layout, the title and up to four values.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct WandDisplayPageSettings
	{
		public const int MAX_VALUES = 4;

		private PageTemplate pageTemplateType;
		private PageTitleType titleType;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_VALUES)]
		private PageValueType[] values;

		public WandDisplayPageSettings(PageTemplate template, PageTitleType title, params PageValueType[] values)
		{
			if (values.Length > MAX_VALUES)
				throw new ArgumentException("A page shows at most " + MAX_VALUES + " values", "values");
			pageTemplateType = template;
			titleType = title;
			this.values = new PageValueType[MAX_VALUES];
			Array.Copy(values, this.values, values.Length);
		}

		public WandDisplayPageSettings(PageTemplate template, params PageValueType[] values)
			: this(template, PageTitleType.None, values)
		{
		}

		public PageTemplate PageTemplateType
		{
			get { return pageTemplateType; }
			set { pageTemplateType = value; }
		}

		public PageTitleType TitleType
		{
			get { return titleType; }
			set { titleType = value; }
		}

		/// <summary>
		/// The values shown, in order (without the unused places).
		/// </summary>
		public PageValueType[] Values
		{
			get { return values == null ? new PageValueType[0] : values.Where(v => v != PageValueType.None).ToArray(); }
		}

		public bool IsEnabled
		{
			get { return pageTemplateType != PageTemplate.Disabled; }
		}
	}
}
