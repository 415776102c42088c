// Stand-in for the ArcGIS Pro host: reads an add-in's Config.daml and creates the add-in's
// classes (module, controls, dock panes, panes, property pages) from it by their DAML ids, and
// evaluates the DAML conditions over the application states, as the host does.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using ArcGIS.Desktop.Framework.Contracts;
using Module = ArcGIS.Desktop.Framework.Contracts.Module;

namespace ArcGIS.Desktop.Framework
{
    /// <summary>One DAML element with an id: a module, control, dock pane, pane or property page.</summary>
    internal sealed class DamlEntry
    {
        public string Id = "";
        public string Kind = "";
        public string ClassName = "";
        public string Caption = "";
        public string Tooltip = "";
        public string TooltipHeading = "";
        public string? Condition;
        public string? ContentClassName;
        public bool AutoLoad;
        public Assembly Assembly = null!;
        public string DefaultNamespace = "";

        /// <summary>A class name is taken as written, then relative to the DAML default namespace.</summary>
        public Type? ResolveType(string className)
        {
            return Assembly.GetType(className)
                ?? (DefaultNamespace.Length > 0 ? Assembly.GetType(DefaultNamespace + "." + className) : null);
        }
    }

    /// <summary>A DAML condition: a state, or and/or/not over other conditions.</summary>
    internal sealed class DamlCondition
    {
        public string Op = "state"; // state, and, or, not
        public string StateId = "";
        public List<DamlCondition> Children = new List<DamlCondition>();

        public bool IsSatisfied(StateContainer states)
        {
            switch (Op)
            {
                case "state": return states.Contains(StateId);
                case "or": return Children.Any(c => c.IsSatisfied(states));
                case "not": return !Children.All(c => c.IsSatisfied(states));
                default: return Children.All(c => c.IsSatisfied(states));
            }
        }
    }

    internal static class DamlRegistry
    {
        private static readonly object _lock = new object();
        private static readonly List<AddInInfo> _addIns = new List<AddInInfo>();
        private static readonly Dictionary<string, DamlEntry> _entries = new Dictionary<string, DamlEntry>();
        private static readonly Dictionary<string, DamlCondition> _conditions = new Dictionary<string, DamlCondition>();
        private static readonly Dictionary<string, PlugInWrapper> _wrappers = new Dictionary<string, PlugInWrapper>();
        private static readonly Dictionary<string, Module> _modules = new Dictionary<string, Module>();
        private static readonly List<Module> _moduleOrder = new List<Module>();

        /// <summary>
        /// DAML also declares other control kinds, such as editBox and gallery; this stub makes no
        /// entry for them, so GetWrapper gives null for their ids.
        /// </summary>
        private static readonly string[] ControlKinds = { "button", "tool", "comboBox", "customControl" };

        /// <summary>The DAML entry and wrapper of the plug-in being constructed on this thread.</summary>
        [ThreadStatic] private static (Type type, DamlEntry entry, PlugInWrapper? wrapper)? _pending;

        public static IReadOnlyList<AddInInfo> AddIns
        {
            get { lock (_lock) return _addIns.ToList(); }
        }

        /// <summary>
        /// The host finds add-ins as .esriAddinX archives in its add-in folders; this stub instead
        /// takes an assembly and a Config.daml path from its caller, and reads from it only the
        /// AddInInfo, modules, four control kinds, dock panes, panes, property pages and
        /// conditions, while the host also builds tabs, groups and menus from the DAML.
        /// </summary>
        public static AddInInfo Load(Assembly assembly, string damlPath)
        {
            var root = XDocument.Load(damlPath).Root ?? throw new InvalidDataException($"{damlPath} is empty");
            var defaultNamespace = (string?)root.Attribute("defaultNamespace") ?? "";
            var info = root.Elements().FirstOrDefault(e => e.Name.LocalName == "AddInInfo")
                ?? throw new InvalidDataException($"{damlPath} has no AddInInfo");
            var addIn = new AddInInfo((string?)info.Attribute("id") ?? "", (string?)info.Attribute("version") ?? "",
                (string?)info.Attribute("desktopVersion") ?? "");

            var entries = new List<DamlEntry>();
            DamlEntry NewEntry(XElement e, string kind)
            {
                var tooltip = e.Elements().FirstOrDefault(t => t.Name.LocalName == "tooltip");
                var content = e.Elements().FirstOrDefault(t => t.Name.LocalName == "content");
                var entry = new DamlEntry
                {
                    Id = (string?)e.Attribute("id") ?? "",
                    Kind = kind,
                    ClassName = (string?)e.Attribute("className") ?? "",
                    Caption = (string?)e.Attribute("caption") ?? "",
                    Tooltip = tooltip?.Nodes().OfType<XText>().Select(t => t.Value.Trim()).FirstOrDefault() ?? "",
                    TooltipHeading = (string?)tooltip?.Attribute("heading") ?? "",
                    Condition = (string?)e.Attribute("condition"),
                    ContentClassName = (string?)content?.Attribute("className"),
                    AutoLoad = string.Equals((string?)e.Attribute("autoLoad"), "true", StringComparison.OrdinalIgnoreCase),
                    Assembly = assembly,
                    DefaultNamespace = defaultNamespace,
                };
                entries.Add(entry);
                return entry;
            }

            foreach (var e in root.Descendants())
            {
                switch (e.Name.LocalName)
                {
                    case "insertModule": NewEntry(e, "module"); break;
                    case "button": case "tool": case "comboBox": case "customControl":
                        if (e.Parent?.Name.LocalName == "controls")
                            NewEntry(e, e.Name.LocalName);
                        break;
                    case "dockPane": NewEntry(e, "dockPane"); break;
                    case "pane": NewEntry(e, "pane"); break;
                    case "insertPage": NewEntry(e, "page"); break;
                }
            }

            lock (_lock)
            {
                _addIns.Add(addIn);
                foreach (var entry in entries)
                    _entries[entry.Id] = entry;
                foreach (var c in root.Descendants().Where(e => e.Name.LocalName == "insertCondition"))
                    _conditions[(string?)c.Attribute("id") ?? ""] = ParseCondition(c, "and");
            }
            return addIn;
        }

        private static DamlCondition ParseCondition(XElement e, string op)
        {
            var condition = new DamlCondition { Op = op, StateId = (string?)e.Attribute("id") ?? "" };
            if (op != "state")
            {
                foreach (var child in e.Elements())
                {
                    var name = child.Name.LocalName;
                    if (name == "state" || name == "and" || name == "or" || name == "not")
                        condition.Children.Add(ParseCondition(child, name));
                }
            }
            return condition;
        }

        /// <summary>
        /// A control without a condition is always available. A condition id that no
        /// insertCondition declares is taken as a state id.
        /// </summary>
        public static bool IsConditionSatisfied(string? conditionId)
        {
            if (string.IsNullOrEmpty(conditionId))
                return true;
            DamlCondition? condition;
            lock (_lock)
                _conditions.TryGetValue(conditionId, out condition);
            return condition?.IsSatisfied(FrameworkApplication.State)
                ?? FrameworkApplication.State.Contains(conditionId);
        }

        private static DamlEntry? Entry(string id, params string[] kinds)
        {
            lock (_lock)
                return _entries.TryGetValue(id, out var entry) && kinds.Contains(entry.Kind) ? entry : null;
        }

        public static IEnumerable<DamlEntry> AutoLoadModules()
        {
            lock (_lock)
                return _entries.Values.Where(e => e.Kind == "module" && e.AutoLoad).ToList();
        }

        public static Module FindModule(string id)
        {
            Module module;
            lock (_lock)
            {
                if (_modules.TryGetValue(id, out var loaded))
                    return loaded;
                var entry = Entry(id, "module");
                if (entry == null)
                    return null;
                module = (Module)Create(entry, null, Array.Empty<object>());
                // Registered before Initialize, so a lookup from inside Initialize finds it.
                _modules[id] = module;
                _moduleOrder.Add(module);
            }
            module.InitializeInternal();
            return module;
        }

        public static void ForEachModule(Action<Module> action)
        {
            List<Module> modules;
            lock (_lock)
                modules = _moduleOrder.ToList();
            foreach (var module in modules)
                action(module);
        }

        public static PlugInWrapper GetWrapper(string id)
        {
            lock (_lock)
            {
                if (_wrappers.TryGetValue(id, out var wrapper))
                    return wrapper;
                var entry = Entry(id, ControlKinds);
                if (entry == null)
                    return null;
                wrapper = new PlugInWrapper(entry);
                _wrappers[id] = wrapper;
                return wrapper;
            }
        }

        public static DockPane CreateDockPane(string id)
        {
            var entry = Entry(id, "dockPane");
            if (entry == null)
                return null;
            var pane = (DockPane)Create(entry, null, Array.Empty<object>());
            pane.Content = CreateContent(entry, pane);
            return pane;
        }

        public static Pane CreatePane(string id, object[] args)
        {
            var entry = Entry(id, "pane");
            if (entry == null)
                return null;
            var pane = (Pane)Create(entry, null, args);
            pane.Content = CreateContent(entry, pane);
            return pane;
        }

        public static Page CreatePage(string id)
        {
            var entry = Entry(id, "page");
            return entry == null ? null : (Page)Create(entry, null, Array.Empty<object>());
        }

        /// <summary>
        /// Creates the entry's class with these constructor arguments; the PlugIn base constructor
        /// takes its id, caption and wrapper from the entry.
        /// </summary>
        public static object Create(DamlEntry entry, PlugInWrapper? wrapper, object[] args)
        {
            var type = entry.ResolveType(entry.ClassName)
                ?? throw new TypeLoadException($"DAML {entry.Kind} '{entry.Id}': class '{entry.ClassName}' is not in {entry.Assembly.GetName().Name}");
            var previous = _pending;
            _pending = (type, entry, wrapper);
            try
            {
                return Activator.CreateInstance(type,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance,
                    null, args, null)!;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                _pending = previous;
            }
        }

        /// <summary>Taken once by the PlugIn constructor of the object being created.</summary>
        public static (DamlEntry entry, PlugInWrapper? wrapper)? TakePending(Type type)
        {
            if (_pending is { } p && p.type == type)
            {
                _pending = null;
                return (p.entry, p.wrapper);
            }
            return null;
        }

        /// <summary>
        /// The view named by the entry's content element, with the plug-in as its DataContext. The
        /// views are WPF controls: where WPF cannot run, the plug-in goes on without its view.
        /// </summary>
        private static object? CreateContent(DamlEntry entry, object dataContext)
        {
            if (string.IsNullOrEmpty(entry.ContentClassName))
                return null;
            try
            {
                var type = entry.ResolveType(entry.ContentClassName);
                if (type == null)
                    return null;
                var view = Activator.CreateInstance(type, nonPublic: true);
                type.GetProperty("DataContext")?.SetValue(view, dataContext);
                return view;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine($"DAML {entry.Id}: view {entry.ContentClassName} not created ({e.GetBaseException().GetType().Name}: {e.GetBaseException().Message})");
                return null;
            }
        }

        /// <summary>Uninitializes the loaded modules (last loaded first) and forgets every add-in.</summary>
        public static void Unload()
        {
            List<Module> modules;
            lock (_lock)
                modules = _moduleOrder.AsEnumerable().Reverse().ToList();
            foreach (var module in modules)
                module.UninitializeInternal();
            lock (_lock)
            {
                _modules.Clear();
                _moduleOrder.Clear();
                _wrappers.Clear();
                _entries.Clear();
                _conditions.Clear();
                _addIns.Clear();
            }
        }
    }
}
