/*
 * Finds analysis plugins by scanning the plugins folder under the application startup path for
 * DLLs. It loads each assembly and records every type whose interfaces include IAnalysisModuleMenu
 * or IAnalysisModuleTab. Load must run before Modules holds anything. InitialiseModule and GetName
 * then create instances of recorded types through their parameterless constructors.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SolvoZo.SMS.Error;
using System;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Goldfish.Data;
using Telerik.Windows.Controls;
using System.Diagnostics;
using System.Windows.Documents;

namespace SolvoZo.Goldfish.Client.Analysis
{
    internal class ModuleController
    {
        private const string LOGGER_CATEGORY_ERROR = "Error.ModuleController";

        /// <summary>
        /// Filled by Load, which only appends, so calling Load twice lists each plugin type twice.
        /// </summary>
        private List<Type> modules = new List<Type>();

        public ModuleController()
        {
        }

        public IList<Type> Modules
        {
            get
            {
                return this.modules;
            }
        }

        public void Load()
        {
            try
            {
                // If the plugins folder is missing, the DirectoryNotFoundException is caught and
                // logged at the end, and Modules stays as it was.
                string[] files = Directory.GetFiles(System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar + "plugins" + Path.DirectorySeparatorChar, "*.dll");

                foreach (string file in files)
                {
                    // Only do things if this is a .dll file
                    if (Path.GetExtension(file) == ".dll")
                    {
                        try
                        {
                            // Load failures for one file (types that cannot load, IO errors,
                            // non-.NET images, invocation exceptions) are caught per file so
                            // scanning continues with the next DLL.
                            Assembly asm = Assembly.LoadFrom(file);

                            foreach (Type type in asm.GetTypes())
                            {
                                if (ImplementsInterface(type, typeof(IAnalysisModuleMenu)) || ImplementsInterface(type, typeof(IAnalysisModuleTab)))
                                {
                                    this.modules.Add(type);
                                }
                            }
                            string name = asm.GetName().Name;
                        }
                        catch (ReflectionTypeLoadException)
                        {
                        }
                        catch (IOException)
                        {
                        }
                        catch (BadImageFormatException)
                        {
                        }
                        catch (TargetInvocationException)
                        {
                            if (Debugger.IsAttached)
                            {
                                Debugger.Break();
                            }
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }
        }

        public object InitialiseModule(Type module, DataManager dataManager)
        {
            // Requires a public parameterless constructor. Without one, GetConstructor returns
            // null and the Invoke call throws.
            object o = module.GetConstructor(Type.EmptyTypes).Invoke(null);
            // Menu is checked first, so a type implementing both interfaces is initialised only as
            // a menu module.
            if (o is IAnalysisModuleMenu)
            {
                ((IAnalysisModuleMenu)o).Initialise(dataManager);
            }
            else if (o is IAnalysisModuleTab)
            {
                ((IAnalysisModuleTab)o).Initialise(dataManager);
            }
            else
            {
                Logger.Warning(LOGGER_CATEGORY_ERROR, "Unable to initialise module, type not supported.", module.ToString());
                // A type that implements neither interface is logged, and null is returned instead
                // of the instance.
                return null;
            }
            return o;
        }

        private bool ImplementsInterface(Type type, Type iType)
        {
            foreach (Type itype in type.GetInterfaces())
            {
                if (itype == iType)
                    return true;
            }
            return false;
        }

        public static string GetName(Type module)
        {
            // Creates a new instance only to read Name, so the module's constructor runs again on
            // every call.
            object o = module.GetConstructor(Type.EmptyTypes).Invoke(null);
            if (o is IAnalysisModuleMenu)
            {
                return ((IAnalysisModuleMenu)o).Name;
            }
            else if (o is IAnalysisModuleTab)
            {
                return ((IAnalysisModuleTab)o).Name;
            }
            else
            {
                Logger.Warning(LOGGER_CATEGORY_ERROR, "Unable to get module name, type not supported.", module.ToString());
                return null;
            }
        }
    }
}
