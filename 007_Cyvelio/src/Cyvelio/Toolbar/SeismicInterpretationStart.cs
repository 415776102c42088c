/*
 * Ribbon controls for seismic interpretation. The four buttons and the two combo boxes pass user
 * actions to GroundModelModule.Current.HandleToolbarEvents as typed events, and each combo sends a
 * one-entry dictionary that maps its parameter key to the chosen item's text. ComboBoxSyncUtil
 * carries changes the other way: a caller passes a key and value to UpdateToolbarParameter, every
 * registered combo receives them, and the combo that owns that key selects the matching item. Each
 * combo registers itself in its constructor.
 */
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio.Toolbar
{

    internal class SeismicInterpretationStart : Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.HandleToolbarEvents(this,
                new ToolBarEventArgs() { EventType = ToolBarEvent.SEISMIC_INTERPRETATION_START });
        }
    }

    /// <summary>
    /// A static broadcast point: the listener list lasts as long as the process, and entries are
    /// never removed.
    /// </summary>
    internal class ComboBoxSyncUtil
    {
        private static List<Callback> listeners = new List<Callback>();
        public delegate void Callback(string key, object value);

        /// <summary>
        /// Calls every listener in registration order with the same key and value; each listener
        /// ignores keys it does not own.
        /// </summary>
        public static void UpdateToolbarParameter(string key, object value)
        {
            foreach (var listener in listeners)
            {
                listener(key, value);
            }
        }

        public static void registerListener(Callback listener)
        {
            listeners.Add(listener);
        }
    }

    internal class AutotrackModeCombo : ComboBox
    {
        const string ParameterKey = "AutoTrackMode";

        public AutotrackModeCombo()
        {
            // The three arrays are matched by index, so mode n uses icon n and mirror flag n;
            // adding a mode means extending all three arrays and the loop bound of 5.
            string[] modes = new string[] { "No Autotracking", "Autotrack Internal", "Autotrack Left", "Autotrack Right", "Autotrack Left and Right" };
            string[] iconFilenames = new string[] { "NoAutotrackIcon.png", "AutotrackIconBetween.png", "AutotrackIconRight.png", 
                "AutotrackIconRight.png", "AutotrackIconLeftAndRight.png"};
            // Only "Autotrack Left" is mirrored: it reuses the right-hand icon, flipped
            // horizontally.
            bool[] mirrorIcons = new bool[]{ false, false, true, false, false, };
            for (int modeIx = 0; modeIx < 5; ++modeIx)
            {
                Add(MakeComboboxItem(modes[modeIx], iconFilenames[modeIx], mirrorIcons[modeIx]));
            }

            // The combo starts on "No Autotracking".
            SelectedIndex = 0;
            Tooltip = "Set the interpretation track mode";
            TooltipHeading = "Auto Track Mode";
            ComboBoxSyncUtil.registerListener(parameterChanged);
        }

        
        private ComboBoxItem MakeComboboxItem(string mode, string iconFilename, bool mirror)
        {
            // The icon is loaded from the Images folder under the add-in assembly location.
            System.Windows.Media.Imaging.BitmapSource iconSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(GroundModelCore.AddinAssemblyLocation() + "/Images/" + iconFilename));
            if (mirror)
            {
                // Scaling x by -1 and y by 1 flips the bitmap left to right.
                var flip = new System.Windows.Media.ScaleTransform(-1, 1);
                iconSource = new System.Windows.Media.Imaging.TransformedBitmap(iconSource, flip);
            }

            // Every item gets the literal tooltip text "tooltip".
            return new ComboBoxItem(mode, iconSource, "tooltip");
        }

        /// <summary>
        /// The event carries only this combo's key and the new item text, not the full set of
        /// autotrack parameters.
        /// </summary>
        protected override void OnSelectionChange(ComboBoxItem item)
        {
            Dictionary<string, object> paramDiff = new Dictionary<string, object>();
            paramDiff.Add(ParameterKey, item.Text);
            GroundModelModule.Current.HandleToolbarEvents(this,
                new ToolBarEventArgs()
                {
                    EventType = ToolBarEvent.SEISMIC_AUTOTRACK_PARAMS_MODIFIED,
                    AutotrackParams = paramDiff
                });
        }

        /// <summary>
        /// Matches items by text against value.ToString(); a value that matches no item leaves the
        /// selection as it was.
        /// </summary>
        public void parameterChanged(string key, object value)
        {
            if (key == ParameterKey)
            {
                var item = ItemCollection.Where(i => (i as ComboBoxItem)?.Text == value?.ToString()).FirstOrDefault();
                if (item != null)
                {
                    SelectedItem = item;
                }
            }
        }
    }

    internal class AutotrackTargetCombo : ComboBox
    {
        const string ParameterKey = "AutoTrackTarget";

        /// <summary>
        /// Public and static, so other code can read the accepted target names; the items appear in
        /// this list's order.
        /// </summary>
        public static readonly IList<string> values = new List<string>()
        {
            "Max Amplitude",
            "Min Amplitude",
            "Zero crossing",
        };

        public AutotrackTargetCombo()
        {
            foreach (var value in values)
            {
                Add(MakeComboboxItem(value));
            }
            
            // The combo starts on "Max Amplitude".
            SelectedIndex = 0;
            ComboBoxSyncUtil.registerListener(parameterChanged);
        }

        private ComboBoxItem MakeComboboxItem(string mode)
        {
            return new ComboBoxItem(mode);
        }

        protected override void OnSelectionChange(ComboBoxItem item)
        {
            Dictionary<string, object> paramDiff = new Dictionary<string, object>();
            paramDiff.Add(ParameterKey, item.Text);
            GroundModelModule.Current.HandleToolbarEvents(this,
                new ToolBarEventArgs()
                {
                    EventType = ToolBarEvent.SEISMIC_AUTOTRACK_PARAMS_MODIFIED,
                    AutotrackParams = paramDiff
                });
        }

        /// <summary>
        /// Uses the same matching as AutotrackModeCombo: by item text, with no change when nothing
        /// matches.
        /// </summary>
        public void parameterChanged(string key, object value)
        {
            if (key == ParameterKey)
            {
                var item = ItemCollection.Where(i => (i as ComboBoxItem)?.Text == value?.ToString()).FirstOrDefault();
                if (item != null)
                {
                    SelectedItem = item;
                }
            }
        }
    }

    /// <summary>
    /// Like the other buttons here, it sends a single event type and no extra data.
    /// </summary>
    internal class SeismicInterpretationDelete : Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.HandleToolbarEvents(this,
                new ToolBarEventArgs() { EventType = ToolBarEvent.SEISMIC_INTERPRETATION_DELETE });
        }
    }

    internal class SeismicInterpretationOk : Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.HandleToolbarEvents(this,
                new ToolBarEventArgs() { EventType = ToolBarEvent.SEISMIC_INTERPRETATION_OK });
        }
    }

    internal class SeismicInterpretationCancel : Button
    {
        protected override void OnClick()
        {
            GroundModelModule.Current.HandleToolbarEvents(this,
                new ToolBarEventArgs() { EventType = ToolBarEvent.SEISMIC_INTERPRETATION_CANCEL });
        }
    }
}
