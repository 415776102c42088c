/*
 * Backs a settings window for the web-app view. The constructor copies the current state from an
 * InfoBarViewModel. After that, each setter acts only when its value actually changes: it sends a
 * message through the owning ChromePaneViewModel's SendWebAppEvent and writes the value back onto
 * the owner's InfoBar. The settings form three groups. Scene toggles each have their own message
 * type. Seventeen cross-section settings are always sent together as one SET_VIEW_PROPERTIES
 * payload. Cursor tracking sends its own one-key SET_VIEW_PROPERTIES payload. Closing the window
 * is left to whatever handles CloseRequested.
 */
using ArcGIS.Desktop.Framework.Contracts;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Cyvelio {
    internal class WindowSettingsViewModel : PropertyChangedBase {
        /// <summary>
        /// Used for every outgoing message and to reach the InfoBar; setters read _owner.InfoBar at
        /// the time they run, not the infoBar passed to the constructor.
        /// </summary>
        private readonly ChromePaneViewModel _owner;

        /// <summary>
        /// Backing fields for the scene toggles, seeded by the constructor from the info bar.
        /// </summary>
        private bool _scenicEffectsEnabled;
        private bool _colorLegendEnabled;
        private bool _showSceneAxis;

        /// <summary>
        /// Captured once at construction; it has no setter, so later changes on the info bar are
        /// not reflected here.
        /// </summary>
        public VIEW_MODE ViewMode { get; }

        /// <summary>
        /// Fields are written directly rather than through the setters, so building the view model
        /// sends no messages and writes nothing back to the info bar.
        /// </summary>
        public WindowSettingsViewModel(ChromePaneViewModel owner, InfoBarViewModel infoBar) {
            _owner = owner;

            ViewMode = infoBar.ViewMode;
            _scenicEffectsEnabled = infoBar.ScenicEffectsActive;
            _colorLegendEnabled = infoBar.ColorLegendActive;
            _showSceneAxis = infoBar.ShowSceneAxisActive;
            _trackCursorInMap = infoBar.TrackCursorInMap;

            // Field initializers run before this body, so these assignments replace the declared
            // defaults; with no properties the defaults stay, for example increments of 100.0 and
            // line widths of 1.0.
            var props = infoBar.CurrentCrossSectionProperties;
            if (props != null) {
                _showTitle = props.ShowTitle;
                _titleFontScale = props.TitleFontScale;
                _showHorizontalAxis = props.ShowHorizontalAxis;
                _setHorizontalIncrement = props.SetHorizontalIncrement;
                _horizontalIncrement = props.HorizontalIncrement;
                _showVerticalAxis = props.ShowVerticalAxis;
                _setVerticalIncrement = props.SetVerticalIncrement;
                _verticalIncrement = props.VerticalIncrement;
                _showProfileDistanceAxis = props.ShowProfileDistanceAxis;
                _setProfileDistanceIncrement = props.SetProfileDistanceIncrement;
                _profileDistanceIncrement = props.ProfileDistanceIncrement;
                _showHorizontalAxisLines = props.ShowHorizontalAxisLines;
                _horizontalAxisLineWidth = props.HorizontalAxisLineWidth;
                _showVerticalAxisLines = props.ShowVerticalAxisLines;
                _verticalAxisLineWidth = props.VerticalAxisLineWidth;
                _showSeismicLineIntersections = props.ShowSeismicLineIntersections;
                _showSeismicLineBoundaries = props.ShowSeismicLineBoundaries;
            }

            // Executing the command only raises CloseRequested; with no subscriber nothing
            // happens.
            CloseCommand = new DelegateCommand(_ => CloseRequested?.Invoke(), null);
        }

        public bool ScenicEffectsEnabled {
            get => _scenicEffectsEnabled;
            set {
                // SetProperty returns true only when the value differs, so setting true when
                // already true sends no message and leaves the info bar untouched.
                if (SetProperty(ref _scenicEffectsEnabled, value, () => ScenicEffectsEnabled)) {
                    var msg = new Dictionary<string, object>() {
                        ["enabled"] = value
                    };
                    // The payload carries the new state under the key "enabled".
                    _owner.SendWebAppEvent(CyvelioWebAppMessageType.SET_SCENIC_EFFECTS, msg);
                    // The message has already gone out even when the owner has no InfoBar; only
                    // the write-back is skipped.
                    if (_owner.InfoBar != null) {
                        _owner.InfoBar.ScenicEffectsActive = value;
                    }
                }
            }
        }

        public bool ColorLegendEnabled {
            get => _colorLegendEnabled;
            set {
                if (SetProperty(ref _colorLegendEnabled, value, () => ColorLegendEnabled)) {
                    var msg = new Dictionary<string, object>() {
                        ["enabled"] = value
                    };
                    // Same pattern as the scenic effects toggle, with the SHOW_COLOR_LEGEND
                    // message type.
                    _owner.SendWebAppEvent(CyvelioWebAppMessageType.SHOW_COLOR_LEGEND, msg);
                    if (_owner.InfoBar != null) {
                        _owner.InfoBar.ColorLegendActive = value;
                    }
                }
            }
        }

        public bool ShowSceneAxis {
            get => _showSceneAxis;
            set {
                if (SetProperty(ref _showSceneAxis, value, () => ShowSceneAxis)) {
                    // This message has no payload, so the new value reaches only the info bar and
                    // not the message itself.
                    _owner.SendWebAppEvent(CyvelioWebAppMessageType.VIEW_SCENE_AXIS);
                    if (_owner.InfoBar != null) {
                        _owner.InfoBar.ShowSceneAxisActive = value;
                    }
                }
            }
        }

        /// <summary>
        /// Each cross-section setter below follows this pattern: on a real change, the whole set of
        /// seventeen values is resent through SendViewProperties, not just the one that changed.
        /// </summary>
        public bool ShowTitle {
            get => _showTitle;
            set { if (SetProperty(ref _showTitle, value, () => ShowTitle)) SendViewProperties(); }
        }

        public double TitleFontScale {
            get => _titleFontScale;
            // No range check is made; any double, including zero or a negative value, is passed on
            // as-is.
            set { if (SetProperty(ref _titleFontScale, value, () => TitleFontScale)) SendViewProperties(); }
        }

        public bool ShowHorizontalAxis {
            get => _showHorizontalAxis;
            set { if (SetProperty(ref _showHorizontalAxis, value, () => ShowHorizontalAxis)) SendViewProperties(); }
        }

        public bool SetHorizontalIncrement {
            get => _setHorizontalIncrement;
            // The flag and its increment are separate properties, and both are included in every
            // payload whether the flag is on or off.
            set { if (SetProperty(ref _setHorizontalIncrement, value, () => SetHorizontalIncrement)) SendViewProperties(); }
        }

        public double HorizontalIncrement {
            get => _horizontalIncrement;
            set { if (SetProperty(ref _horizontalIncrement, value, () => HorizontalIncrement)) SendViewProperties(); }
        }

        public bool ShowVerticalAxis {
            get => _showVerticalAxis;
            set { if (SetProperty(ref _showVerticalAxis, value, () => ShowVerticalAxis)) SendViewProperties(); }
        }

        public bool SetVerticalIncrement {
            get => _setVerticalIncrement;
            set { if (SetProperty(ref _setVerticalIncrement, value, () => SetVerticalIncrement)) SendViewProperties(); }
        }

        public double VerticalIncrement {
            get => _verticalIncrement;
            set { if (SetProperty(ref _verticalIncrement, value, () => VerticalIncrement)) SendViewProperties(); }
        }

        public bool ShowProfileDistanceAxis {
            get => _showProfileDistanceAxis;
            set { if (SetProperty(ref _showProfileDistanceAxis, value, () => ShowProfileDistanceAxis)) SendViewProperties(); }
        }

        public bool SetProfileDistanceIncrement {
            get => _setProfileDistanceIncrement;
            set { if (SetProperty(ref _setProfileDistanceIncrement, value, () => SetProfileDistanceIncrement)) SendViewProperties(); }
        }

        public double ProfileDistanceIncrement {
            get => _profileDistanceIncrement;
            set { if (SetProperty(ref _profileDistanceIncrement, value, () => ProfileDistanceIncrement)) SendViewProperties(); }
        }

        public bool ShowHorizontalAxisLines {
            get => _showHorizontalAxisLines;
            set { if (SetProperty(ref _showHorizontalAxisLines, value, () => ShowHorizontalAxisLines)) SendViewProperties(); }
        }

        public double HorizontalAxisLineWidth {
            get => _horizontalAxisLineWidth;
            set { if (SetProperty(ref _horizontalAxisLineWidth, value, () => HorizontalAxisLineWidth)) SendViewProperties(); }
        }

        public bool ShowVerticalAxisLines {
            get => _showVerticalAxisLines;
            set { if (SetProperty(ref _showVerticalAxisLines, value, () => ShowVerticalAxisLines)) SendViewProperties(); }
        }

        public double VerticalAxisLineWidth {
            get => _verticalAxisLineWidth;
            set { if (SetProperty(ref _verticalAxisLineWidth, value, () => VerticalAxisLineWidth)) SendViewProperties(); }
        }

        public bool ShowSeismicLineIntersections {
            get => _showSeismicLineIntersections;
            set { if (SetProperty(ref _showSeismicLineIntersections, value, () => ShowSeismicLineIntersections)) SendViewProperties(); }
        }

        public bool ShowSeismicLineBoundaries {
            get => _showSeismicLineBoundaries;
            set { if (SetProperty(ref _showSeismicLineBoundaries, value, () => ShowSeismicLineBoundaries)) SendViewProperties(); }
        }

        /// <summary>
        /// Builds a full snapshot of the seventeen cross-section settings from the current property
        /// values. For example, changing HorizontalIncrement from 100 to 250 sends
        /// HorizontalIncrement = 250 together with the other sixteen unchanged values. The same
        /// values are then copied into the info bar's CurrentCrossSectionProperties.
        /// </summary>
        private void SendViewProperties() {
            var msg = new Dictionary<string, object>() {
                ["ShowTitle"] = ShowTitle,
                ["TitleFontScale"] = TitleFontScale,
                ["ShowHorizontalAxis"] = ShowHorizontalAxis,
                ["SetHorizontalIncrement"] = SetHorizontalIncrement,
                ["HorizontalIncrement"] = HorizontalIncrement,
                ["ShowVerticalAxis"] = ShowVerticalAxis,
                ["SetVerticalIncrement"] = SetVerticalIncrement,
                ["VerticalIncrement"] = VerticalIncrement,
                ["ShowProfileDistanceAxis"] = ShowProfileDistanceAxis,
                ["SetProfileDistanceIncrement"] = SetProfileDistanceIncrement,
                ["ProfileDistanceIncrement"] = ProfileDistanceIncrement,
                ["ShowHorizontalAxisLines"] = ShowHorizontalAxisLines,
                ["HorizontalAxisLineWidth"] = HorizontalAxisLineWidth,
                ["ShowVerticalAxisLines"] = ShowVerticalAxisLines,
                ["VerticalAxisLineWidth"] = VerticalAxisLineWidth,
                ["ShowSeismicLineIntersections"] = ShowSeismicLineIntersections,
                ["ShowSeismicLineBoundaries"] = ShowSeismicLineBoundaries
            };
            // The web app receives the snapshot before the info bar's copy is updated.
            _owner.SendWebAppEvent(CyvelioWebAppMessageType.SET_VIEW_PROPERTIES, msg);
            if (_owner.InfoBar != null) {
                // When the info bar has no properties yet, a new View2DProperties is created so
                // the first change has somewhere to be stored.
                var props = _owner.InfoBar.CurrentCrossSectionProperties ?? new View2DProperties();
                props.ShowTitle = ShowTitle;
                props.TitleFontScale = TitleFontScale;
                props.ShowHorizontalAxis = ShowHorizontalAxis;
                props.SetHorizontalIncrement = SetHorizontalIncrement;
                props.HorizontalIncrement = HorizontalIncrement;
                props.ShowVerticalAxis = ShowVerticalAxis;
                props.SetVerticalIncrement = SetVerticalIncrement;
                props.VerticalIncrement = VerticalIncrement;
                props.ShowProfileDistanceAxis = ShowProfileDistanceAxis;
                props.SetProfileDistanceIncrement = SetProfileDistanceIncrement;
                props.ProfileDistanceIncrement = ProfileDistanceIncrement;
                props.ShowHorizontalAxisLines = ShowHorizontalAxisLines;
                props.HorizontalAxisLineWidth = HorizontalAxisLineWidth;
                props.ShowVerticalAxisLines = ShowVerticalAxisLines;
                props.VerticalAxisLineWidth = VerticalAxisLineWidth;
                props.ShowSeismicLineIntersections = ShowSeismicLineIntersections;
                props.ShowSeismicLineBoundaries = ShowSeismicLineBoundaries;
                // Assigning back stores the newly created object; when the object already existed,
                // it was updated in place and is reassigned.
                _owner.InfoBar.CurrentCrossSectionProperties = props;
            }
        }

        /// <summary>
        /// Defaults for the cross-section settings, used when the info bar had no
        /// CurrentCrossSectionProperties at construction.
        /// </summary>
        private bool _showTitle = true;
        private double _titleFontScale = 1.0;
        private bool _showHorizontalAxis = true;
        private bool _setHorizontalIncrement;
        private double _horizontalIncrement = 100.0;
        private bool _showVerticalAxis = true;
        private bool _setVerticalIncrement;
        private double _verticalIncrement = 100.0;
        private bool _showProfileDistanceAxis = true;
        private bool _setProfileDistanceIncrement;
        private double _profileDistanceIncrement = 100.0;
        private bool _showHorizontalAxisLines;
        private double _horizontalAxisLineWidth = 1.0;
        private bool _showVerticalAxisLines;
        private double _verticalAxisLineWidth = 1.0;
        private bool _showSeismicLineIntersections = true;
        private bool _showSeismicLineBoundaries = true;

        /// <summary>
        /// This default is always overwritten in the constructor from infoBar.TrackCursorInMap.
        /// </summary>
        private bool _trackCursorInMap = true;

        public bool TrackCursorInMap {
            get => _trackCursorInMap;
            set {
                if (SetProperty(ref _trackCursorInMap, value, () => TrackCursorInMap)) {
                    var msg = new Dictionary<string, object>() {
                        ["trackCursorInMap"] = value
                    };
                    // Shares the SET_VIEW_PROPERTIES type with SendViewProperties but sends only
                    // the camel-case key "trackCursorInMap", not the seventeen cross-section keys.
                    _owner.SendWebAppEvent(CyvelioWebAppMessageType.SET_VIEW_PROPERTIES, msg);
                    if (_owner.InfoBar != null) {
                        _owner.InfoBar.TrackCursorInMap = value;
                    }
                }
            }
        }

        /// <summary>
        /// Bound by the window's close control; it forwards to CloseRequested.
        /// </summary>
        public ICommand CloseCommand { get; }
        /// <summary>
        /// Raised by CloseCommand; whoever opened the window subscribes to it and closes the
        /// window.
        /// </summary>
        public event System.Action CloseRequested;
    }
}
