/*
 * Holds one process-wide Autofac container and a worker-thread check in static fields. initialize
 * must run first: it registers the cloud connection, cloud lookup and job manager services and a
 * logger, each as a single instance, then builds the container. Resolve hands out those instances
 * and runningOnWorkerThread asks the stored delegate. Uninitialize disposes the container.
 */
using Autofac;
using Cyvelio.Services;
using Microsoft.Extensions.Logging;
using System;

namespace Cyvelio;

public class GroundModelCore {
  private static IContainer _container;
  private static Func<bool> isRunningOnWorkerThread;
  private static bool isInitialized = false;

  public static void initialize(ILogger logger, Func<bool> isRunningOnWoringThreadFunc) {
    var builder = new ContainerBuilder();
    builder.RegisterType<CloudConnectionService>().As<ICloudConnectionService>().SingleInstance();
    builder.RegisterType<CloudLookupService>().As<ICloudLookupService>().SingleInstance();
    builder.RegisterType<JobManager>().As<IJobManager>().SingleInstance();
    // With no logger given, a console logger is built and registered under the same ILogger
    // service, so resolving ILogger always succeeds.
    if (logger != null) {
      builder.RegisterInstance(logger).As<ILogger>().SingleInstance();
    } else {
      var autoLogger = LoggerFactory.Create((builder) => builder.AddConsole()).CreateLogger("Cyvelio Logger");
      builder.RegisterInstance(autoLogger).As<ILogger>().SingleInstance();
    }
    _container = builder.Build();
    isRunningOnWorkerThread = isRunningOnWoringThreadFunc;
    isInitialized = true;
  }

  public static bool runningOnWorkerThread() {
    if(!isInitialized) {
      throw new InvalidOperationException("GroundModelCore not Initialized");
    }
    // A null delegate counts as not being on a worker thread.
    return isRunningOnWorkerThread != null && isRunningOnWorkerThread();
  }

  public static void Uninitialize() {
    _container?.Dispose();
  }

  public static T Resolve<T>() {
    // Before initialize, _container is null and this call throws.
    return _container.Resolve<T>();
  }
}
