// Stand-in for the ArcGIS Pro host: what the host itself does with an add-in. It loads the
// add-in assembly with its Config.daml, starts the autoLoad modules, clicks controls by DAML id,
// saves and restores the modules' project settings, opens projects with their maps, layers and
// map views, opens property pages and unloads it all.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ArcGIS.Desktop.Framework.Contracts;
using Module = ArcGIS.Desktop.Framework.Contracts.Module;

namespace ArcGIS.Desktop.Framework
{
    public static class AddInHost
    {
        /// <summary>The host version the stand-in plays, for AddInInfo.IsCompatible.</summary>
        public static Version HostVersion { get; } = new Version(3, 7);

        internal static event Action? Unloading;

        /// <summary>Loads the add-in assembly and the Config.daml beside it.</summary>
        public static AddInInfo LoadAddIn(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            return LoadAddIn(assembly, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(assemblyPath))!, "Config.daml"));
        }

        /// <summary>
        /// Reads the add-in's DAML; the modules marked autoLoad are created and initialized now,
        /// the others on their first FrameworkApplication.FindModule.
        /// </summary>
        public static AddInInfo LoadAddIn(Assembly assembly, string damlPath)
        {
            var info = DamlRegistry.Load(assembly, damlPath);
            foreach (var module in DamlRegistry.AutoLoadModules())
                FrameworkApplication.FindModule(module.Id);
            return info;
        }

        /// <summary>Clicks the DAML control with this id; false when it is unknown or disabled.</summary>
        public static bool Click(string id)
        {
            var wrapper = DamlRegistry.GetWrapper(id);
            if (wrapper == null || !wrapper.Enabled)
                return false;
            wrapper.Execute(null);
            return true;
        }

        /// <summary>Project save: each loaded module's settings, by module id.</summary>
        public static async Task<Dictionary<string, Dictionary<string, string>>> WriteModuleSettingsAsync()
        {
            var stored = new Dictionary<string, Dictionary<string, string>>();
            var modules = new List<Module>();
            DamlRegistry.ForEachModule(modules.Add);
            foreach (var module in modules)
            {
                var writer = new ModuleSettingsWriter();
                await module.WriteSettingsAsync(writer);
                stored[module.ID] = writer.Values;
            }
            return stored;
        }

        /// <summary>Project open: each loaded module that has settings in the project reads them.</summary>
        public static async Task ReadModuleSettingsAsync(IReadOnlyDictionary<string, Dictionary<string, string>> stored)
        {
            var modules = new List<Module>();
            DamlRegistry.ForEachModule(modules.Add);
            foreach (var module in modules)
            {
                if (stored.TryGetValue(module.ID, out var values))
                    await module.ReadSettingsAsync(new ModuleSettingsReader(values));
            }
        }

        /// <summary>Opens the property page with this DAML id (InitializeAsync has run).</summary>
        public static async Task<Page> OpenPageAsync(string id)
        {
            var page = DamlRegistry.CreatePage(id);
            if (page != null)
                await page.InitializeInternalAsync();
            return page;
        }

        /// <summary>OK on the property sheet: the page commits and closes.</summary>
        public static async Task CommitPageAsync(Page page)
        {
            await page.CommitInternalAsync();
            page.UninitializeInternal();
        }

        /// <summary>
        /// Shuts the add-ins down: closes the panes, uninitializes the modules, and forgets the
        /// DAML, the states and the event subscribers, so an add-in can be loaded again.
        /// </summary>
        public static void Unload()
        {
            foreach (var pane in FrameworkApplication.Panes)
                pane.Close();
            DamlRegistry.Unload();
            FrameworkApplication.Panes.Clear();
            FrameworkApplication.DockPaneManager.Clear();
            FrameworkApplication.State.Clear();
            Unloading?.Invoke();
        }

        /// <summary>
        /// Opens the project file at this path: it becomes Project.Current, the loaded modules read
        /// the settings the project stored for them (by module id; none for a new project), and
        /// ProjectOpenedEvent is published.
        /// </summary>
        public static async Task OpenProjectAsync(string path, IReadOnlyDictionary<string, Dictionary<string, string>> stored = null)
        {
            Core.Project.Current = new Core.Project(Path.GetFullPath(path));
            if (stored != null)
                await ReadModuleSettingsAsync(stored);
            Core.Events.ProjectOpenedEvent.Publish(new Core.Events.ProjectEventArgs());
        }

        /// <summary>
        /// Closes the open project: ProjectClosedEvent is published, no project is current and its
        /// map view closes with it.
        /// </summary>
        public static void CloseProject()
        {
            Core.Events.ProjectClosedEvent.Publish(new Core.Events.ProjectEventArgs());
            Core.Project.Current = null;
            Mapping.MapView.Active = null;
        }

        /// <summary>Adds a new, empty map to the open project, as the user's Insert > New Map does.</summary>
        public static Mapping.Map AddMap(string name)
        {
            var project = Core.Project.Current ?? throw new InvalidOperationException("No project is open.");
            var map = new Mapping.Map(name);
            lock (project.Items)
                project.Items.Add(new Mapping.MapProjectItem(map));
            return map;
        }

        /// <summary>
        /// Adds the dataset at this path (a feature class or raster of a file geodatabase,
        /// <c>.../Survey.gdb/Wells</c>) to the map as a layer on top, named after the dataset, as
        /// the user's Add Data does. The layer's URI lies beside the map's (CIMPATH=map1/wells.xml).
        /// </summary>
        public static Mapping.Layer AddLayer(Mapping.Map map, string datasetPath)
        {
            var full = Path.GetFullPath(datasetPath);
            var gdbPath = Path.GetDirectoryName(full)!;
            var name = Path.GetFileName(full);
            var gdb = new ArcGIS.Core.Data.Geodatabase(new ArcGIS.Core.Data.FileGeodatabaseConnectionPath(new Uri(gdbPath)));
            var connection = new ArcGIS.Core.CIM.CIMStandardDataConnection { WorkspaceConnectionString = "DATABASE=" + gdbPath, Dataset = name };
            var folder = map.URI.Substring(0, map.URI.LastIndexOf('/') + 1);
            var uri = folder + name.ToLowerInvariant() + ".xml";
            for (var n = 1; map.GetLayersAsFlattenedList().Any(l => l.URI == uri); n++)
                uri = folder + name.ToLowerInvariant() + n + ".xml";
            Mapping.Layer layer = gdb.OpenDataset<ArcGIS.Core.Data.Dataset>(name) switch
            {
                ArcGIS.Core.Data.FeatureClass fc => new Mapping.FeatureLayer(name, uri, fc, connection),
                ArcGIS.Core.Data.Raster.RasterDataset raster => new Mapping.RasterLayer(name, uri, raster.CreateFullRaster(), connection),
                var other => throw new NotSupportedException($"{datasetPath} is a {other.GetType().Name}, which the stand-in host draws no layer for."),
            };
            ((Mapping.ILayerContainerEdit)map).AddLayer(layer);
            return layer;
        }

        /// <summary>Opens a view of the map, which becomes MapView.Active, with these layers selected in its contents.</summary>
        public static Mapping.MapView OpenMapView(Mapping.Map map, params Mapping.Layer[] selectedLayers)
        {
            var view = new Mapping.MapView(map);
            view.SelectedLayers.AddRange(selectedLayers);
            Mapping.MapView.Active = view;
            return view;
        }
    }
}
