using ArcGIS.Desktop.Framework.Contracts;
using System.Collections.Generic;
using System.Windows.Input;
using ArcGIS.Desktop.Framework.Dialogs;
using Cyvelio.UI.Dialogs;
using ArcGIS.Core.Geometry;

using System;
namespace Cyvelio
{
    /// <summary>
    /// Bridges the info bar and the browser through the owner: user-facing setters send events,
    /// while the FromBrowser methods only update display state.
    /// </summary>
    internal class InfoBarViewModel : PropertyChangedBase
    {
        public bool TrackCursorInMap { get; set; } = true;

        private readonly ChromePaneViewModel _owner;

        /// <summary>
        /// True only while browser state is being applied, so BufferActive doesn't echo it back.
        /// </summary>
        private bool _suppressSend;

        private VIEW_MODE _viewMode;

        /// <summary>
        /// Only X decides HasCursorPosition; Y, Z and Along may be present without it.
        /// </summary>
        private double? _cursorX;
        private string _cursorXText;
        private string _cursorYText;
        private string _cursorZText;
        private string _cursorAlongText;

        public InfoBarViewModel(ChromePaneViewModel owner)
        {
            _owner = owner;

            OpenSettingsCommand = new DelegateCommand(_ => OpenSettings());
            ZoomToMapCommand = new DelegateCommand(_ => _owner.ZoomToMap());
        }

		/// <summary>
		/// These commands go through the static module, unlike the rest, which go through the
		/// owner.
		/// </summary>
		public ICommand NewWindow3DCommand { get; } =
			new DelegateCommand(_ => GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.NEW_WINDOW_3D));

		public ICommand NewWindow2DCommand { get; } =
			new DelegateCommand(_ => GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.NEW_WINDOW_2D));

		public ICommand NewWindowLogCommand { get; } =
			new DelegateCommand(_ => GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.NEW_WINDOW_LOG));

		public ICommand TileWindowsCommand { get; } =
			new DelegateCommand(_ => GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_TILE));

		public ICommand TileHorizontalCommand { get; } =
			new DelegateCommand(_ => GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_SIDE_BY_SIDE));

		public ICommand TileVerticalCommand { get; } =
			new DelegateCommand(_ => GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.WINDOWS_SIDE_BY_SIDE_VERTICAL));

		public ICommand ZoomToFullExtentCommand { get; } =
			new DelegateCommand(_ => GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.ZOOM_TO_SCENE));

		public ICommand ZoomMapToViewerCommand { get; } =
			new DelegateCommand(_ => GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.ZOOM_MAP_TO_VIEWER));

		public ICommand MeasureCommand { get; } =
			new DelegateCommand(_ => GroundModelModule.SendWebAppEvent(CyvelioWebAppMessageType.MEASURE));

		// --- View mode ---

		public VIEW_MODE ViewMode
		{
			get => _viewMode;
			set
			{
                // Everything below runs even when the mode is unchanged, so setting the same mode
                // still resets flip and domain.
                SetProperty(ref _viewMode, value, () => ViewMode);
                NotifyPropertyChanged(() => Is2DMode);
                NotifyPropertyChanged(() => Is3DMode);
                NotifyPropertyChanged(() => Is2DOr3DMode);
                NotifyPropertyChanged(() => IsViewerActive);
                NotifyPropertyChanged(() => ZoomToMapLabel);
                NotifyPropertyChanged(() => ZoomMapToViewerLabel);

                // Mode switch starts the new viewer with default properties,
                // which reset both flipping and view domain to Any.
                _isFlipped = false;
                NotifyPropertyChanged(() => IsFlipped);
                _selectedViewDomain = "Any";
                _seismicLockDomain = null;
                NotifyPropertyChanged(() => SelectedViewDomain);
                NotifyPropertyChanged(() => ViewDomainOptions);
			}
		}

		public bool Is2DMode => _viewMode == VIEW_MODE.VIEW_MODE_2D;
		public bool Is3DMode => _viewMode == VIEW_MODE.VIEW_MODE_3D;
		public bool Is2DOr3DMode => _viewMode == VIEW_MODE.VIEW_MODE_2D
		                           || _viewMode == VIEW_MODE.VIEW_MODE_3D;

		public string ZoomToMapLabel
		{
			get
			{
				switch (_viewMode)
				{
					case VIEW_MODE.VIEW_MODE_2D:  return "Zoom Cross Section to Map";
					case VIEW_MODE.VIEW_MODE_3D:  return "Zoom 3D View to Map";
					default: return "Zoom to Map";
				}
			}
		}

		public string ZoomMapToViewerLabel
		{
			get
			{
				switch (_viewMode)
				{
					case VIEW_MODE.VIEW_MODE_2D:  return "Zoom Map to Cross Section";
					case VIEW_MODE.VIEW_MODE_3D:  return "Zoom Map to 3D Viewer";
					default: return "Zoom Map to Viewer";
				}
			}
		}

		public bool IsViewerActive =>
			_viewMode == VIEW_MODE.VIEW_MODE_2D ||
			_viewMode == VIEW_MODE.VIEW_MODE_3D ||
			_viewMode == VIEW_MODE.VIEW_MODE_LOGVIEWER;

		// --- Z Scale ---

		private string _zScaleText = "1";

		public string ZScaleText
		{
			get => _zScaleText;
			set => SetProperty(ref _zScaleText, value, () => ZScaleText);
		}

		/// <summary>
		/// Called from the View when the user commits (Enter/LostFocus/buttons).
		/// Sends the Z Scale change to the browser.
		/// </summary>
		public void CommitZScale(double value)
		{
			var props = new Dictionary<string, object>
			{
				{ "zscale", value }
			};
			_owner.SendWebAppEvent(CyvelioWebAppMessageType.SET_Z_SCALE, props);
		}

		/// <summary>
		/// Called from the browser message handler to update the displayed value.
		/// </summary>
		public void SetZScaleFromBrowser(double value)
		{
			// Bypasses the setter and raises the notification even if the text is unchanged.
			_zScaleText = value.ToString();
			NotifyPropertyChanged(() => ZScaleText);
		}

		// --- Cursor Position ---

		public bool HasCursorPosition => _cursorX.HasValue;

		public string CursorXText
		{
			get => _cursorXText;
			private set => SetProperty(ref _cursorXText, value, () => CursorXText);
		}

		public string CursorYText
		{
			get => _cursorYText;
			private set => SetProperty(ref _cursorYText, value, () => CursorYText);
		}

		public string CursorZText
		{
			get => _cursorZText;
			private set => SetProperty(ref _cursorZText, value, () => CursorZText);
		}

		public string CursorAlongText
		{
			get => _cursorAlongText;
			private set => SetProperty(ref _cursorAlongText, value, () => CursorAlongText);
		}

		/// <summary>
		/// Updates the cursor position readout from browser data.
		/// Detects geographic spatial references and formats accordingly.
		/// </summary>
		public void SetCursorPosition(double? x, double? y, double? z, double? along,
		                              SpatialReference sref, string zUnit, string zDomain = null,
		                              string alongUnit = null)
		{
			// Set before formatting, so HasCursorPosition follows X alone.
			_cursorX = x;
			NotifyPropertyChanged(() => HasCursorPosition);

			// X/Y formatting
			if (sref?.IsGeographic == true)
			{
				// Geographic: show degrees with N/S/E/W
				if (x.HasValue)
				{
					// Zero counts as E (and N below); for example -122.5 gives "122.500000°W".
					string ewLabel = x.Value >= 0 ? "E" : "W";
					CursorXText = $"{Math.Abs(x.Value):F6}°{ewLabel}";
				}
				else CursorXText = null;

				if (y.HasValue)
				{
					string nsLabel = y.Value >= 0 ? "N" : "S";
					CursorYText = $"{Math.Abs(y.Value):F6}°{nsLabel}";
				}
				else CursorYText = null;
			}
			else
			{
				// Projected/local: show linear unit with Easting/Northing labels
				string xyUnit = LinearUnitLabel(sref);
				// N2 adds group separators in the current culture, e.g. 512345.678 gives
				// "512,345.68m E".
				CursorXText = x.HasValue ? $"{x.Value:N2}{xyUnit} E" : null;
				CursorYText = y.HasValue ? $"{y.Value:N2}{xyUnit} N" : null;
			}

			// Z formatting
			double? displayZ = z.HasValue && zDomain?.ToLowerInvariant() == "time" ? -z : z;
			string zLabel = zDomain?.ToLowerInvariant() switch
			{
				"time" => "Time",
				"depth" => "Depth",
				_ => "Z"
			};
			CursorZText = displayZ.HasValue
				? (zUnit != null ? $"{zLabel}: {displayZ:N1} {zUnit}" : $"{zLabel}: {displayZ:N1}")
				: null;

			// Along is rounded to whole units; the unit defaults to "m".
			CursorAlongText = along.HasValue ? $"Along: {along:N0} {alongUnit ?? "m"}" : null;
		}

		/// <summary>
		/// Clears the cursor position readout when the cursor leaves the map view.
		/// </summary>
		public void ClearCursorPosition()
		{
			_cursorX = null;
			NotifyPropertyChanged(() => HasCursorPosition);
			CursorXText = null;
			CursorYText = null;
			CursorZText = null;
			CursorAlongText = null;
		}

		/// <summary>
		/// Extracts a short unit suffix from an ArcGIS SpatialReference.
		/// Falls back to "m" if the unit can't be determined.
		/// </summary>
		private static string LinearUnitLabel(ArcGIS.Core.Geometry.SpatialReference sref)
		{
			// A null reference or unit gives "m"; any unit name containing "foot" or "feet" gives
			// "ft".
			string unitName = sref?.Unit?.Name?.ToLowerInvariant() ?? "";
			if (unitName.Contains("foot") || unitName.Contains("feet"))
				return "ft";
			return "m";
		}

		// --- Cross Section Buffer ---

		private bool _bufferActive;

		public bool BufferActive
		{
			get => _bufferActive;
			set
			{
				// Sends only when the value actually changed and the change didn't come from the
				// browser.
				if (SetProperty(ref _bufferActive, value, () => BufferActive) && !_suppressSend)
				{
					var props = new Dictionary<string, object>
					{
						{ "enabled", value }
					};
					_owner.SendWebAppEvent(CyvelioWebAppMessageType.ENABLE_CROSS_SECTION_BUFFER, props);
				}
			}
		}

		public void SetBufferActiveFromBrowser(bool enabled)
		{
			// Brackets the assignment so the browser's own state isn't sent back to it.
			_suppressSend = true;
			this.BufferActive = enabled;
			_suppressSend = false;
		}

		// --- Buffer Distance ---

		private string _bufferDistanceText = "";
		private string _bufferDistanceUnit = "m";

		public string BufferDistanceText
		{
			get => _bufferDistanceText;
			set => SetProperty(ref _bufferDistanceText, value, () => BufferDistanceText);
		}

		/// <summary>
		/// Called from the View when the user commits (Enter/LostFocus/buttons).
		/// Sends the buffer distance to the browser.
		/// </summary>
		public void CommitBufferDistance(double value)
		{
			var props = new Dictionary<string, object>
			{
				{ "bufferdistance", value }
			};
			_owner.SendWebAppEvent(CyvelioWebAppMessageType.SET_BUFFER_DISTANCE, props);
		}

		/// <summary>
		/// Called from the browser message handler to update the displayed value.
		/// </summary>
		public void SetBufferDistanceFromBrowser(double value)
		{
			// Zero or negative shows an empty box, which the InfoBar then parses as 0.
			_bufferDistanceText = value > 0 ? value.ToString() : "";
			NotifyPropertyChanged(() => BufferDistanceText);
		}

		public void SetBufferDistanceUnit(string unit)
		{
			// Null or empty falls back to "m".
			_bufferDistanceUnit = string.IsNullOrEmpty(unit) ? "m" : unit;
			NotifyPropertyChanged(() => BufferDistanceLabel);
		}

		public string BufferDistanceLabel => "Distance (" + _bufferDistanceUnit + "):";

		// -------------------------

		public bool ScenicEffectsActive { get; set; }
		public bool ColorLegendActive { get; set; }
		public bool ShowSceneAxisActive { get; set; }

		/// <summary>
		/// Live snapshot of the current cross section's View2D properties.
		/// </summary>
		public View2DProperties CurrentCrossSectionProperties { get; set; }

		// --- View Domain ---

		private static readonly string[] _allDomains = { "Any", "Time", "Depth" };

		private string _selectedViewDomain = "Any";

		public List<string> ViewDomainOptions
		{
			get
			{
				// With a seismic lock, the only choices are "Any" and the locked domain; a new
				// list is built on each read.
				if (_seismicLockDomain != null)
					return new List<string>(new[] { "Any", _seismicLockDomain });
				return new List<string>(_allDomains);
			}
		}

		public string SelectedViewDomain
		{
			get => _selectedViewDomain;
			set
			{
				// Sends only on change; the value is lower-cased and null is sent as "any".
				if (SetProperty(ref _selectedViewDomain, value, () => SelectedViewDomain))
				{
					// Always send the override, also when reverting to Any.
					var props = new Dictionary<string, object>
					{
						{ "viewDomain", (value ?? "Any").ToLower() }
					};
					_owner.SendWebAppEvent(CyvelioWebAppMessageType.SET_VIEW_PROPERTIES, props);
				}
			}
		}

		// Lock info pushed from the browser. Null when no seismic is loaded /
		// cursor not over a seismic, otherwise the canonical short form ("Time"
		// or "Depth").
		private string _seismicLockDomain;

		/// <summary>
		/// Called when the active 2D window changes. Updates both the View Domain
		/// combo selection and the seismic-lock list together, so that any
		/// view-specific domain that doesn't fit the new context is reset to "Any".
		/// </summary>
		public void RestoreFromActiveWindow(string viewDomain, string seismicDomain)
		{
			// Normalises case, e.g. "DEPTH" becomes "Depth", to match the option strings.
			string lockShort = !string.IsNullOrEmpty(seismicDomain)
				? char.ToUpper(seismicDomain[0]) + seismicDomain.Substring(1).ToLower()
				: null;
			string selectedShort = !string.IsNullOrEmpty(viewDomain)
				? char.ToUpper(viewDomain[0]) + viewDomain.Substring(1).ToLower()
				: "Any";

			// Only mirrors the window's state; unlike SetSeismicDomain, nothing is sent here.
			_seismicLockDomain = lockShort;

			// Undo any view-specific domain that's no longer compatible.
			if (_seismicLockDomain != null && selectedShort != "Any" && selectedShort != _seismicLockDomain)
				selectedShort = "Any";

			_selectedViewDomain = selectedShort;
			NotifyPropertyChanged(() => SelectedViewDomain);
			NotifyPropertyChanged(() => ViewDomainOptions);
		}

		/// <summary>
		/// Updates the seismic-lock state when the browser hover crosses between
		/// 2D windows (only delivered in 2D mode). Auto-reverts SelectedViewDomain
		/// to "Any" if the new context invalidates the previously picked domain.
		/// </summary>
		public void SetSeismicDomain(string seismicDomain)
		{
			// Ignored outside 2D; the lock stays as it was.
			if (_viewMode != VIEW_MODE.VIEW_MODE_2D)
				return;

			string lockShort = !string.IsNullOrEmpty(seismicDomain)
				? char.ToUpper(seismicDomain[0]) + seismicDomain.Substring(1).ToLower()
				: null;

			_seismicLockDomain = lockShort;

			// Auto-revert if the new context makes the picked domain infeasible.
			if (_seismicLockDomain != null && _selectedViewDomain != "Any" && _selectedViewDomain != _seismicLockDomain)
			{
				_selectedViewDomain = "Any";
				NotifyPropertyChanged(() => SelectedViewDomain);

				var resetProps = new Dictionary<string, object>
				{
					{ "viewDomain", "any" }
				};
				_owner.SendWebAppEvent(CyvelioWebAppMessageType.SET_VIEW_PROPERTIES, resetProps);
			}

			NotifyPropertyChanged(() => ViewDomainOptions);
		}

		// -------------------------

		public bool IsFlipped
		{
			get => _isFlipped;
			set
			{
				// The event carries no value, so each change sends the same message either way.
				if (SetProperty(ref _isFlipped, value, () => IsFlipped))
				{
					_owner.SendWebAppEvent(CyvelioWebAppMessageType.FLIP_AXIS_2D);
				}
			}
		}

		private bool _isFlipped;

		#region Commands

		public ICommand OpenSettingsCommand { get; }
        public ICommand ZoomToMapCommand { get; }

        #endregion

        #region Buttons

        private void OpenSettings()
        {
			// Modal: blocks until the dialog closes, parented to the Pro main window.
			new WindowSettingsDialog(this._owner, this)
			{
				Owner = System.Windows.Application.Current.MainWindow
				// keep it above Pro
			}.ShowDialog();
		}

		#endregion
	}
}
