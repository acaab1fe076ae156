/*
 * Discovers, loads and registers plug-in components listed in the "components" configuration
 * section group. For each section present in the config file it loads a DLL from the working
 * directory and checks that the assembly is marked with MPECAssembly. It then creates the class
 * "<first name segment>.Component" with the section name and lets it configure itself from the
 * section. Both of its events are wired to the service's handlers before the component is stored
 * under its lower-cased name. The lookups afterwards are case-insensitive and locked on the
 * dictionary.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using BrameTia.Events;
using BrameTia.BrivaNiaCoreComponent;

namespace BrameTia.Plugin
{
    public class ComponentCatalogItem
    {
        public string Name { get; set; }
        public BrivaNiaComponent Component { get; set; }

        public ComponentCatalogItem(string name) { Name = name; }
    }

    public class ComponentCatalog
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by lower-cased section name.
        /// </summary>
        private Dictionary<string, ComponentCatalogItem> Catalog = new Dictionary<string, ComponentCatalogItem>();

        private void LogDeepException(Exception ex)
        {
            string msg = $"{ex.Message}";
            Exception Innerex = ex.InnerException;
            while (Innerex != null)
            {
                msg += $"\r\n{Innerex.Message}";
                Innerex = Innerex.InnerException;
            }
            if (Log != null) Log.Error(msg);
        }

        /// <summary>
        /// Returns false only when the section group is missing. A section that fails to load is
        /// logged and skipped, so true can mean that no component came online.
        /// </summary>
        public bool CollectComponents(object service)
        {
            Configuration exeConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ConfigurationSectionGroup SectionGroup = exeConfig.GetSectionGroup("components");
            if (SectionGroup == null)
            {
                Log.Error($"No components section in configuration file found.");
                return false;
            }

            // check for matching components
            foreach (ConfigurationSection section in SectionGroup.Sections)
            {
                try
                {
                    ConfigurationSection confsection = ConfigurationManager.GetSection(section.SectionInformation.SectionName) as ConfigurationSection;
                    // Sections declared in the group but with no element in the config file are
                    // skipped.
                    if (!confsection.ElementInformation.IsPresent) continue;


                    // Both names come from the section's type string; for example "Foo.Config,
                    // Foo" loads Foo.dll and the class "Foo.Component".
                    string Loadfile = $"{section.SectionInformation.Type.Split(',')[1].Trim()}.dll";
                    string FullyQualifiedClassName = $"{section.SectionInformation.Type.Split('.')[0]}.Component";

                    Assembly cyretix = Assembly.LoadFrom(System.IO.Path.Combine(Environment.CurrentDirectory, Loadfile));
                    // An assembly without MPECAssembly is rejected even if it holds a matching
                    // class.
                    MPECAssembly pluginAttribute = cyretix.GetCustomAttribute<MPECAssembly>();
                    if (pluginAttribute == null)
                    {
                        Log.Error($"{Loadfile} not a valid MPEC Component.");
                        continue;
                    }

                    Type t = cyretix.GetType(FullyQualifiedClassName);
                    // The component's constructor receives the section name, which becomes its
                    // ComponentName and so the key for its own connection string.
                    BrivaNiaComponent component = Activator.CreateInstance(t, new object[] { section.SectionInformation.Name }) as BrivaNiaComponent;
                    MethodInfo configure = component.GetType().GetMethod("Configure");
                    // Configure is found by name and must return a bool; false leaves the
                    // component out of the catalog.
                    if (!(bool)configure.Invoke(component, new object[] { confsection }))
                    {
                        Log.Error($"{section.SectionInformation.Name} component configuration failure. Component not available.");
                        continue;
                    }

                    // connect fire and forget events 
                    EventInfo delayedEvent = component.GetType().GetEvent("DelayedComponentEvent");
                    // The handlers are taken from the service object by name, so the service must
                    // expose public AddComponentEvent and SendComponentEvent with an event-handler
                    // signature.
                    MethodInfo delayedeventhandler = service.GetType().GetMethod("AddComponentEvent");
                    Delegate delayedd = Delegate.CreateDelegate(delayedEvent.EventHandlerType, service, delayedeventhandler);
                    delayedEvent.AddEventHandler(component, delayedd);

                    EventInfo dcsEvent = component.GetType().GetEvent("ComponentEvent");
                    MethodInfo eventhandler = service.GetType().GetMethod("SendComponentEvent");
                    Delegate d = Delegate.CreateDelegate(dcsEvent.EventHandlerType, service, eventhandler);
                    dcsEvent.AddEventHandler(component, d);

                    ComponentCatalogItem cci = new ComponentCatalogItem(section.SectionInformation.Name);
                    cci.Component = component;
                    // A second section whose name differs only in case throws here; the exception
                    // is logged and that component is not registered.
                    Catalog.Add(cci.Name.ToLower(), cci);

                    Log.Info($"{FullyQualifiedClassName} {section.SectionInformation.Name} online!");
                }
                catch (ConfigurationErrorsException ex)
                {
                    LogDeepException(ex);
                }
                catch (Exception ex)
                {
                    LogDeepException(ex);
                }


            }
            return true;
        }

        /// <summary>
        /// Lower-cases the name before lookup; returns null for an unknown name.
        /// </summary>
        public BrivaNiaComponent GetComponent(string name)
        {
            lock (Catalog)
            {
                ComponentCatalogItem cci = null;
                if (Catalog.TryGetValue(name.ToLower(), out cci))
                {
                    return cci.Component;
                }
                return null;
            }
        }
        public bool ComponentAvailable(string name)
        {
            lock (Catalog)
            {
                return Catalog.ContainsKey(name.ToLower());
            }
        }

        public void Clear()
        {
            lock (Catalog)
            {
                Catalog.Clear();
            }
        }

        public bool IsEmpyt()
        {
            lock (Catalog)
            {
                return Catalog.Count == 0 ? true : false;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public sealed class MPECMethod : Attribute
    {
        public MPECMethod()
        {
        }

        public string Info { get; set; }

        public int State { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    public sealed class MPECComponentClass : Attribute
    {
        public MPECComponentClass()
        {
        }

        public string Info { get; set; }

        public int State { get; set; }
    }


    /// <summary>
    /// Marks an assembly as a loadable component; CollectComponents checks for it before creating
    /// any type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MPECAssembly : Attribute
    {
        public MPECAssembly()
        {
        }

        public string Info { get; set; }

        public int State { get; set; }
    }
}
