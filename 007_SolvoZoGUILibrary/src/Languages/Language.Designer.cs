namespace SolvoZo.GUILibrary.Languages
{
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public class Language
  {
    private static global::System.Resources.ResourceManager resourceMan;
    private static global::System.Globalization.CultureInfo resourceCulture;

    internal Language()
    {
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager
    {
      get
      {
        if (resourceMan == null)
        {
          resourceMan = new global::System.Resources.ResourceManager("SolvoZo.GUILibrary.Languages.Language", typeof(Language).Assembly);
        }
        return resourceMan;
      }
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture
    {
      get { return resourceCulture; }
      set { resourceCulture = value; }
    }

    public static string Alpha
    {
      get { return ResourceManager.GetString("Alpha", resourceCulture); }
    }

    public static string AxisSettings
    {
      get { return ResourceManager.GetString("AxisSettings", resourceCulture); }
    }

    public static string Blue
    {
      get { return ResourceManager.GetString("Blue", resourceCulture); }
    }

    public static string Cancel
    {
      get { return ResourceManager.GetString("Cancel", resourceCulture); }
    }

    public static string Copy
    {
      get { return ResourceManager.GetString("Copy", resourceCulture); }
    }

    public static string Export
    {
      get { return ResourceManager.GetString("Export", resourceCulture); }
    }

    public static string Green
    {
      get { return ResourceManager.GetString("Green", resourceCulture); }
    }

    public static string Highlighting
    {
      get { return ResourceManager.GetString("Highlighting", resourceCulture); }
    }

    public static string Maximum
    {
      get { return ResourceManager.GetString("Maximum", resourceCulture); }
    }

    public static string Minimum
    {
      get { return ResourceManager.GetString("Minimum", resourceCulture); }
    }

    public static string NoDataFound
    {
      get { return ResourceManager.GetString("NoDataFound", resourceCulture); }
    }

    public static string OK
    {
      get { return ResourceManager.GetString("OK", resourceCulture); }
    }

    public static string Red
    {
      get { return ResourceManager.GetString("Red", resourceCulture); }
    }

    public static string ShowHighest
    {
      get { return ResourceManager.GetString("ShowHighest", resourceCulture); }
    }

    public static string ShowTone
    {
      get { return ResourceManager.GetString("ShowTone", resourceCulture); }
    }

    public static string ViewSettings
    {
      get { return ResourceManager.GetString("ViewSettings", resourceCulture); }
    }
  }
}
