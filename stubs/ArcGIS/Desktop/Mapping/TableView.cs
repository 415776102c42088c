// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.TableView, ITablePane, ITablePaneEx):
// the attribute table panes. The stand-in host opens no table panes, so none is found.
namespace ArcGIS.Desktop.Mapping
{
    public interface ITablePane
    {
        MapMember MapMember { get; }
    }

    public interface ITablePaneEx
    {
        TableView TableView { get; }
    }

    public sealed class TableView
    {
        private TableView()
        {
        }

        public bool IsReady => true;

        public void Refresh()
        {
        }
    }
}
