/*
 * An ArcGIS Pro undoable operation that erases the seismic interpretation in the chrome pane for
 * one map URL. Do and RedoAsync both look up that map's pane view model and call its delete, while
 * UndoAsync calls its cancel. The view model is fetched fresh on every call, so any step does
 * nothing when no pane is found for the map.
 */
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Contracts; // Import the necessary namespace for Operation

namespace Cyvelio
{
    public class SeismicInterpretationOperationErase : Operation
    {
        private static uint operationCounter = 0;
        private uint seismicOperationId;
        private string mapUrl;

        public override string Category => "Seismic Interpretation Erase"; // Implement the abstract member

        // Constructor
        public SeismicInterpretationOperationErase(string mapUrl)
        {
            // Post-increment of the shared static counter gives the first instance 0, the next 1,
            // and so on.
            this.seismicOperationId = SeismicInterpretationOperationErase.operationCounter++;
            this.mapUrl = mapUrl;
        }

        // Override the Name property to provide a custom name for the operation
        public override string Name => "Seismic Interpret Erase";

        // Override the Do method to perform the operation's action
        protected override bool Do()
        {

            // A null result means no pane for this map URL, and the delete is skipped.
            ChromePaneViewModel chromePaneViewModel = ChromePaneViewModel.getChromePaneViewModelForMap(this.mapUrl);
            if (chromePaneViewModel != null)
            {
                chromePaneViewModel.SeismicInterpretationDelete();
            }
            return base.Do();
        }

        protected override Task UndoAsync()
        {
            ChromePaneViewModel chromePaneViewModel = ChromePaneViewModel.getChromePaneViewModelForMap(this.mapUrl);
            if (chromePaneViewModel != null)
            {
                // Undo calls cancel rather than replaying any stored state.
                chromePaneViewModel.SeismicInterpretationCancel();
            }
            return Task.CompletedTask;
        }

        protected override Task RedoAsync()
        {
            ChromePaneViewModel chromePaneViewModel = ChromePaneViewModel.getChromePaneViewModelForMap(this.mapUrl);
            if (chromePaneViewModel != null)
            {
                chromePaneViewModel.SeismicInterpretationDelete();
            }
            return Task.CompletedTask;
        }
    }
}
