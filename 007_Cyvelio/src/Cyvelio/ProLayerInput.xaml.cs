/*
 * Lists the active map's layers that match a chosen kind (raster, plain feature, seismic, seismic
 * interpretation or screenshot feature class), optionally narrowed by vertical domain and Z
 * support, as ProInputItem entries with a two-way bound selection. Setup waits until the control
 * first becomes visible: it loads the XAML, fills the list or waits for the map view to
 * initialize, and subscribes to layer and active-view events that each trigger a refill.
 * PopulateLayers reads layers on the ArcGIS worker thread, passes each through ProcessLayerAsync
 * and ApplyDomainFilter, and rewrites Items on the UI dispatcher, keeping the previous selection
 * by name. Unloading drops the subscriptions and re-arms the visibility hook.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.Raster;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using Microsoft.Win32;
using Layer = ArcGIS.Desktop.Mapping.Layer;
using Cyvelio.Metadata;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Autofac;
using Microsoft.Extensions.Logging;

namespace Cyvelio
{
 public partial class ProLayerInput : UserControl, INotifyPropertyChanged
 {
        /// <summary>
        /// Set while PopulateLayers runs, so a trigger arriving during a pass (filter change, layer
        /// event) returns at once rather than starting a second pass; the finally block clears it.
        /// </summary>
        private bool _isPopulatingLayers;

  /// <summary>
  /// The change callback copies the text into the Label element, which is null until
  /// InitializeComponent has run on first visibility.
  /// </summary>
  public static readonly DependencyProperty LabelTextProperty = DependencyProperty.Register(
   "LabelText",
   typeof(string),
   typeof(ProLayerInput),
   new PropertyMetadata("Input:", OnLabelTextChanged));

  public static readonly DependencyProperty LabelWidthProperty = DependencyProperty.Register(
   "LabelWidth",
   typeof(double),
   typeof(ProLayerInput),
   new PropertyMetadata(163.0)
  );

  /// <summary>
  /// FilterType, MetadataDomainFilter and RequireHasZ share OnFilterTypeChanged, so changing any of
  /// them rebuilds the list.
  /// </summary>
  public static readonly DependencyProperty FilterTypeProperty = DependencyProperty.Register(
   "FilterType",
   typeof(LayerFilter),
   typeof(ProLayerInput),
   new PropertyMetadata(LayerFilter.AllLayers, OnFilterTypeChanged)
  );

  public static readonly DependencyProperty SelectedInputItemProperty = DependencyProperty.Register(
   "SelectedInputItem",
   typeof(ProInputItem),
   typeof(ProLayerInput),
   new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
  /// <summary>
  /// None disables the vertical-domain check in ApplyDomainFilter.
  /// </summary>
  public static readonly DependencyProperty MetadataDomainFilterProperty =
    DependencyProperty.Register(
     "MetadataDomainFilter",
     typeof(UnitDimension),
     typeof(ProLayerInput),
     new PropertyMetadata(UnitDimension.None, OnFilterTypeChanged));
  public static readonly DependencyProperty RequireHasZProperty =
    DependencyProperty.Register(
     "RequireHasZ",
     typeof(bool),
     typeof(ProLayerInput),
     new PropertyMetadata(false, OnFilterTypeChanged));

  /// <summary>
  /// Each PopulateLayers pass clears and refills this, so an entry added by BrowseClicked lasts
  /// only until the next rebuild.
  /// </summary>
  public ObservableCollection<ProInputItem> Items { get; } = new ObservableCollection<ProInputItem>();

  public ProLayerInput()
  {
   this.IsVisibleChanged += ProLayoutInputVisibilityChanged;
  }

  private void ProLayoutInputVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
  {
   if (!(bool)e.NewValue) return;
   // The XAML is loaded here rather than in the constructor, which is why OnLabelTextChanged must
   // tolerate a missing Label.
   InitializeComponent();
   if (MapView.Active != null && MapView.Active.IsReady)
   {
    PopulateLayers();
   }
   else
   {
    // With no ready map view, the list is filled when one initializes; OnMapViewInitialized then
    // unsubscribes itself.
    MapViewInitializedEvent.Subscribe(OnMapViewInitialized, false);
   }
   LayersAddedEvent.Subscribe(OnLayersChanged, false);
   LayersRemovedEvent.Subscribe(OnLayersChanged, false);
   ActiveMapViewChangedEvent.Subscribe(OnActiveMapViewChanged, false);
   // Detaching here makes this setup run once per load; UserControl_Unloaded attaches it again.
   this.IsVisibleChanged -= ProLayoutInputVisibilityChanged;
  }

  private async void OnMapViewInitialized(MapViewEventArgs obj)
  {
   // Unsubscribing first makes this a one-shot handler.
   MapViewInitializedEvent.Unsubscribe(OnMapViewInitialized);
   await PopulateLayers();
  }

  private async void OnActiveMapViewChanged(ActiveMapViewChangedEventArgs args)
  {
   await PopulateLayers();
  }


  public string LabelText
  {
   get => (string)GetValue(LabelTextProperty);
   set => SetValue(LabelTextProperty, value);
  }

  private static void OnLabelTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
   if (d is ProLayerInput ctrl && ctrl.Label != null)
   {
    ctrl.Label.Content = e.NewValue?.ToString();
   }
  }

  public double LabelWidth
  {
   get => (double)GetValue(LabelWidthProperty);
   set => SetValue(LabelWidthProperty, value);
  }

  public event PropertyChangedEventHandler PropertyChanged;

  public LayerFilter FilterType
  {
   get
   {
    // Dependency properties can only be read on the owning thread; PopulateLayers can resume on a
    // worker thread after awaiting QueuedTask.Run, so off-thread reads are marshalled through
    // Dispatcher.Invoke.
    if (Dispatcher.CheckAccess())
     return (LayerFilter)GetValue(FilterTypeProperty);

    return Dispatcher.Invoke(() => (LayerFilter)GetValue(FilterTypeProperty));
   }
   set => SetValue(FilterTypeProperty, value);
  }

  public ProInputItem SelectedInputItem
  {
   get => (ProInputItem)GetValue(SelectedInputItemProperty);
   set => SetValue(SelectedInputItemProperty, value);
  }

  public UnitDimension MetadataDomainFilter
  {
   get => (UnitDimension)GetValue(MetadataDomainFilterProperty);
   set => SetValue(MetadataDomainFilterProperty, value);
  }
  public bool RequireHasZ
  {
   get => (bool)GetValue(RequireHasZProperty);
   set => SetValue(RequireHasZProperty, value);
  }

  private static void OnFilterTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
   (d as ProLayerInput)?.PopulateLayers();
  }

  private async Task PopulateLayers()
  {
   if (_isPopulatingLayers)
    return;

   _isPopulatingLayers = true;

   try
   {
    if (Project.Current == null || Items == null) return;

    var map = MapView.Active?.Map;
    if (map == null) return;


    // The flattened list includes layers nested in group layers; layers with broken data
    // connections are dropped before any filtering.
    List<Layer> validLayers = await QueuedTask.Run(() =>
     map.GetLayersAsFlattenedList()
      .Where(layer => layer.ConnectionStatus == ConnectionStatus.Valid)
      .ToList()
    );

    // A map with no valid layers empties Items.
    if (validLayers.Count == 0)
    {
     await Application.Current.Dispatcher.InvokeAsync(() => Items.Clear());
     return;
    }



    // The filter settings are read once, on or via the UI thread, before the fan-out, because
    // ProcessLayerAsync runs on the worker thread where these properties cannot be read, and every
    // layer is judged against the same values.
    var filterType = this.FilterType;
    var domainFilter = Dispatcher.CheckAccess() ? this.MetadataDomainFilter : Dispatcher.Invoke(() => this.MetadataDomainFilter);
    bool requireHasZ = Dispatcher.CheckAccess() ? this.RequireHasZ : Dispatcher.Invoke(() => this.RequireHasZ);
    var itemTasks = validLayers.Select(layer => ProcessLayerAsync(layer, filterType, domainFilter, requireHasZ));
    // Task.WhenAll returns results in the order of the layers, so Items follow the map's flattened
    // layer order.
    var itemsArray = await Task.WhenAll(itemTasks);

    // A null result is a layer the filters rejected.
    var validItems = itemsArray.Where(item => item != null).ToList();

    await Application.Current.Dispatcher.InvokeAsync(() =>
    {
     // The selection is remembered by Name because every pass builds new ProInputItem instances;
     // if "DEM" was selected and a DEM layer still exists, the new DEM entry is selected,
     // otherwise the selection becomes null, and with several matches the first wins. With no
     // named selection, SelectedInputItem is left as it was.
     string currentSelectedItem = null;
     currentSelectedItem = SelectedInputItem?.Name;

     Items.Clear();
     foreach (var item in validItems)
     {
      // Contains uses ProInputItem's own equality, so entries it deems equal are added once.
      if (!Items.Contains(item))
      {
       Items.Add(item);
      }
     }

     if (!string.IsNullOrEmpty(currentSelectedItem))
     {
      SelectedInputItem = Items.FirstOrDefault(item => item.Name == currentSelectedItem);
     }
    });
   }
   catch (Exception ex)
   {
    // Failures are logged and not rethrown.
    GroundModelCore.Resolve<ILogger>()?.LogError(ex, "Populating the layer list failed.");
   }
   finally
   {
    _isPopulatingLayers = false;
   }
  }

  private async Task<ProInputItem> ProcessLayerAsync(Layer layer, LayerFilter filterType, UnitDimension domainFilter, bool requireHasZ = false)
  {
   // Raster and feature-class access must run on the ArcGIS worker thread, so all inspection
   // happens inside QueuedTask.Run.
   return await QueuedTask.Run(() =>
   {
    if (Project.Current == null) return null;

    switch (filterType)
    {
     case LayerFilter.RasterLayer:
      if (layer is BasicRasterLayer raster)
      {
       BasicRasterDataset rasterDataSet = raster.GetRaster()?.GetRasterDataset();
       if (rasterDataSet == null) return null;
       string rasterDataSetName = rasterDataSet.GetName();
       string originalPath;
       if (layer is ImageServiceLayer)
       {
        // Image service layers get an empty source path; no datastore path is read for them.
        originalPath = "";
       }
       else
       {
        Uri uri = rasterDataSet.GetDatastore().GetPath();
        // File URIs yield a local path, others the URI's absolute path, whose escapes are decoded,
        // e.g. "/data/my%20dem" becomes "/data/my dem".
        originalPath = uri.IsFile ? uri.LocalPath : uri.AbsolutePath;
        originalPath = Uri.UnescapeDataString(originalPath);
       }
       var rasterItem = new ProInputItem(layer.Name, originalPath, rasterDataSetName, raster.Map.URI, layer.URI);

       return ApplyDomainFilter(rasterItem, layer, domainFilter, requireHasZ);
      }
      break;

     case LayerFilter.FeatureLayer:
     case LayerFilter.SeismicFeatureLayer:
     case LayerFilter.SeismicInterpretation:
     case LayerFilter.ScreenShotFeatureClass:
      if (layer is FeatureLayer featureLayer)
      {
       FeatureClass featureClass = featureLayer.GetFeatureClass();
       if (featureClass == null) return null;

       // Plain FeatureLayer excludes seismic feature classes, while each of the other three
       // filters keeps only its own kind.
       if (filterType == LayerFilter.FeatureLayer && FeatureClassUtils.IsSeismicFeatureClass(featureClass))
        return null;
       if (filterType == LayerFilter.SeismicFeatureLayer && !FeatureClassUtils.IsSeismicFeatureClass(featureClass))
        return null;
       if (filterType == LayerFilter.SeismicInterpretation && !FeatureClassUtils.IsSeismicInterpretationFeatureClass(featureClass))
        return null;
       if (filterType == LayerFilter.ScreenShotFeatureClass && !FeatureClassUtils.IsScreenShotFeatureClass(featureClass))
        return null;

       string folderPath = featureClass.GetDatastore().GetPath().LocalPath;
       string actualName = featureClass.GetName();
       var featureItem = new ProInputItem(layer.Name, folderPath, actualName, layer.Map.URI, layer.URI);

       return ApplyDomainFilter(featureItem, layer, domainFilter, requireHasZ);
      }
      break;

     // Only raster and feature filter values can produce entries; this case yields null for every
     // layer.
     case LayerFilter.AllLayers:
     default:
      break;
    }
    return null;
   });
  }

  /// <summary>
  /// An item is rejected only on positive evidence: no filter requested or no metadata keeps it, a
  /// recorded domain of None passes any domain filter, and the Z requirement applies only to
  /// generic feature-class metadata. Example: filter Depth with raster metadata Time gives null;
  /// with metadata domain None the item is kept.
  /// </summary>
  private static ProInputItem ApplyDomainFilter(ProInputItem item, Layer layer, UnitDimension domainFilter, bool requireHasZ = false)
  {
   if (item == null)
    return null;

   if (domainFilter == UnitDimension.None && !requireHasZ)
    return item;

   var ms = GroundModelModule.Container.Resolve<IMetadataService>();
   // Metadata is looked up by the canonical key that the layer URI resolves to.
   var canonical = ms.ResolveToCanonical(new DatasetKey(layer.URI));
   var meta = ms.Get(canonical);

   if (meta == null)
    return item;

   if (domainFilter != UnitDimension.None)
   {
    UnitDimension actualDomain = meta switch
    {
     RasterMetadata rm => rm.VerticalDomain,
     GenericFeatureClassMetadata fcm => fcm.VerticalDomain,
     SeismicMetadata sm => sm.VerticalDomain,
     _ => UnitDimension.None
    };

    if (actualDomain != UnitDimension.None && actualDomain != domainFilter)
     return null;
   }

   if (requireHasZ && meta is GenericFeatureClassMetadata fc && !fc.HasZ)
    return null;

   return item;
  }

  private async void LoadHandler(object sender, RoutedEventArgs e)
  {
   await PopulateLayers();
  }


  private async void OnLayersChanged(LayerEventsArgs args)
  {
   await PopulateLayers();
  }

  private void UserControl_Unloaded(object sender, RoutedEventArgs e)
  {
   LayersAddedEvent.Unsubscribe(OnLayersChanged);
   LayersRemovedEvent.Unsubscribe(OnLayersChanged);
   ActiveMapViewChangedEvent.Unsubscribe(OnActiveMapViewChanged);
   MapViewInitializedEvent.Unsubscribe(OnMapViewInitialized);
   // Removing before adding keeps exactly one handler attached, including when the control unloads
   // without having become visible, when the handler was never detached.
   this.IsVisibleChanged -= ProLayoutInputVisibilityChanged;
   this.IsVisibleChanged += ProLayoutInputVisibilityChanged;
  }


  protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
  {
   PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }

  /// <summary>
  /// Raises PropertyChanged only when the value actually changes and reports whether it did.
  /// </summary>
  protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
  {
   if (EqualityComparer<T>.Default.Equals(field, value)) return false;
   field = value;
   OnPropertyChanged(propertyName);
   return true;
  }

  private void BrowseClicked(object sender, RoutedEventArgs e)
  {
   BrowseProjectFilter browseFilter = new BrowseProjectFilter();
   // Filters other than raster and feature open the dialog with an empty browse filter.
   switch (FilterType)
   {
    case LayerFilter.RasterLayer:
     browseFilter.AddFilter(new BrowseProjectFilter(ItemFilters.Rasters));
     browseFilter.AddFilter(new BrowseProjectFilter("esri_browseDialogFilters_geodatabaseItems_rasterDataset")); // Raster Dataset
     browseFilter.AddFilter(new BrowseProjectFilter()
     {
      Name = "Tiff files",
      BrowsingFilesMode = true,
      FileExtension = "*.tif"
     });
     break;
    case LayerFilter.FeatureLayer:
     browseFilter.AddFilter(new BrowseProjectFilter(ItemFilters.FeatureClasses_All));
     break;

    default:
     break;
   }
   var openDialog = new OpenItemDialog
   {
    Title = "Select a Layer",
    MultiSelect = false,
    BrowseFilter = browseFilter
   };

   var result = openDialog.ShowDialog();
   if (result != true)
    return;

   var selectedItems = openDialog.Items;
   if (selectedItems.Count == 0)
    return;

   var firstItem = selectedItems.FirstOrDefault();

   if (firstItem != null && !string.IsNullOrEmpty(firstItem.Path))
   {
    string folderPath = Path.GetDirectoryName(firstItem.Path);
    string actualName = Path.GetFileName(firstItem.Path);

    // A browsed item has no map or layer URI because it does not come from the map.
    var newEntry = new ProInputItem(firstItem.Name, folderPath, actualName, null, null);

    if (!Items.Contains(newEntry))
    {
     Items.Add(newEntry);
    }
    // The entry is selected even when an equal one was already present, in which case the new
    // instance is selected rather than the listed one.
    SelectedInputItem = newEntry;
   }
  }
 }
}
