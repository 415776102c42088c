// The class the VDS offsets pane calls whose own version is written with the cloud connections job
// (J23) and is not in the tree yet: the dialog that adds a connection. Only the members called here;
// with no dialog behind it, it is closed without a new connection. Delete it when its own version
// builds.
namespace Cyvelio
{
    internal class CloudLoginDialog
    {
        /// <summary>Shows the dialog; it returns no choice (null), as a dialog closed unanswered.</summary>
        public bool? ShowDialog() => null;
    }
}
