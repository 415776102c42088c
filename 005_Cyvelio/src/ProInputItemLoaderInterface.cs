/*
 * Provides a replaceable factory that opens table and raster connections for a ProInputItem.
 * ProInputItemLoader keeps one shared loader in a static field: setProItemLoaderInstance replaces
 * it, and the instance getter creates a ProInputLoaderCore on first use if none was set. The core
 * loader builds a connection only when both path and name are non-empty, and it throws if no
 * connection was built or the connection does not report Ok.
 */
using System;

namespace Cyvelio;

public abstract class ProInputItemLoaderInterface
{
    public abstract TableConnectionBase getFeatureClassConnection(ProInputItem item);

    public abstract RasterConnectionBase getRasterConnection(ProInputItem item);
}

public class ProInputItemLoader
{
    static private ProInputItemLoaderInterface instance_;

    /// <summary>
    /// Call this before the first read of instance to use another loader. Passing null makes the
    /// next read create the default loader again.
    /// </summary>
    public static void setProItemLoaderInstance(ProInputItemLoaderInterface loader)
    {
        instance_ = loader;
    }

    public static ProInputItemLoaderInterface instance {
        get {

            if (instance_ == null) {
                instance_ = new ProInputLoaderCore();
            }

            return instance_;
        }
    }
}

public class ProInputLoaderCore : ProInputItemLoaderInterface
{
    public override TableConnectionBase getFeatureClassConnection(ProInputItem item)
    {
        TableConnectionBase connection = null;
        if ((item.ItemPath != "") && (item.ItemName != ""))
        {
            connection = new TableConnection(item.ItemPath, item.ItemName);
        }

        if ((connection == null) || !connection.Ok())
        {
            throw new System.Exception("Failed to open feature class");
        }

        return connection;
    }

    public override RasterConnectionBase getRasterConnection(ProInputItem inputItem)
    {
        RasterConnectionBase connection = null;
        if ((inputItem.ItemPath != "") && (inputItem.ItemName != ""))
        {
            connection = new RasterConnection(inputItem.ItemPath, inputItem.ItemName);
        }

        if ((connection == null) || !connection.Ok())
        {
            throw new System.Exception("Failed to open raster");
        }

        return connection;
    }
}
