/*
 * Extends ResourceManager so that a lookup for any key listed in
 * SolvoZo.Pulsar.Languages.Language.Keys is answered by that class's resource manager. Every other
 * key, and every lookup made by the Pulsar manager itself, goes to the normal resource lookup.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace SolvoZo.Localisation
{
    public class CustomResourceManager : ResourceManager
    {
        public CustomResourceManager(Type resourceSource)
            : base(resourceSource)
        {
        }

        public CustomResourceManager(string baseName, Assembly assembly)
            : base(baseName, assembly)
        {
        }

        public CustomResourceManager(string baseName, Assembly assembly, Type usingResourceSet)
            : base(baseName, assembly, usingResourceSet)
        {
        }

        protected CustomResourceManager()
            : base()
        {
        }

        public override string GetString(string name)
        {
            return base.GetString(name);
        }

        public override string GetString(string name, CultureInfo culture)
        {
            // The BaseName test means a manager of this type created for the Pulsar resources
            // answers its own keys locally. Without it, that manager would call itself again for
            // the same key.
            if (this.BaseName != "SolvoZo.Pulsar.Languages.Language" && SolvoZo.Pulsar.Languages.Language.Keys.Contains(name))
                return SolvoZo.Pulsar.Languages.Language.ResourceManager.GetString(name, culture);
            else
                return base.GetString(name, culture);
        }
    }
}
