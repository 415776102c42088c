/*
 * Keeps a process-wide Autofac container and a worker-thread check in static members. initialize
 * must run first. It registers the cloud connection, cloud lookup and job manager services and one
 * logger as singletons, then builds the container. Resolve and the Log methods read that
 * container, and the Log methods cache the logger they resolve.
 */
using Autofac;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Reflection;

namespace Cyvelio
{
    public class GroundModelCore
    {
        static private IContainer _container;
        static private Func<bool> isRunningOnWorkerThread;
        static private bool isInitialized = false;
        /// <summary>
        /// The Log methods fill this on first use. A later initialize does not clear it, so the
        /// first logger resolved stays in use.
        /// </summary>
        static private Microsoft.Extensions.Logging.ILogger _logger =
            null;

        public static void initialize(
            Microsoft.Extensions.Logging.ILogger logger,
            Func<bool> isRunningOnWoringThreadFunc
            )
        {

            var builder = new ContainerBuilder();

            builder.RegisterType<Services.CloudConnectionService>()
                .As<Cyvelio.Services.ICloudConnectionService>()
                .SingleInstance();


            builder.RegisterType<Services.CloudLookupService>()
                .As<Cyvelio.Services.ICloudLookupService>()
                .SingleInstance();



            builder.RegisterType<Services.JobManager>()
                .As<Cyvelio.Services.IJobManager>()
                .SingleInstance();

            // Register the Microsoft logger,  create a console logger from builder if the
            // logger argument is null
            if (logger is not null)
            {
                builder.RegisterInstance(logger)
                    .As<Microsoft.Extensions.Logging.ILogger>()
                    .SingleInstance();
            }
            else
            {
                // When no logger is passed, a console logger is created here so that ILogger is
                // registered after every initialize.
                var newlogger = LoggerFactory.Create(builder => builder.AddConsole()).CreateLogger("Cyvelio Logger");
                builder.RegisterInstance(newlogger)
                    .As<Microsoft.Extensions.Logging.ILogger>()
                    .SingleInstance();
            }

            _container = builder.Build();
            // Stored as given. runningOnWorkerThread treats a null function as not running on a
            // worker thread.
            GroundModelCore.isRunningOnWorkerThread = isRunningOnWoringThreadFunc;

            isInitialized = true;
        }

        public static void LogError(string message)
        {
            _logger = _logger ?? Resolve<Microsoft.Extensions.Logging.ILogger>();
            _logger.LogError(message);
        }

        public static void LogWarning(string message)
        {
            _logger = _logger ?? Resolve<Microsoft.Extensions.Logging.ILogger>();
            _logger.LogWarning(message);
        }

        public static void LogInformation(string message)
        {
            _logger = _logger ?? Resolve<Microsoft.Extensions.Logging.ILogger>();
            _logger.LogInformation(message);
        }

        public static bool runningOnWorkerThread()
        {
            // Throws until initialize has run. Uninitialize does not reset this flag.
            if (!isInitialized) throw new InvalidOperationException("GroundModelCore not Initialized");

            return isRunningOnWorkerThread is not null && isRunningOnWorkerThread();
        }

        public static void Uninitialize()
        {
            // Disposing the container releases the singletons it owns. The static fields keep
            // their values.
            _container?.Dispose();
        }

        public static T Resolve<T>()
        {
            // Before initialize, or when T is not registered, this returns default(T) (null for
            // reference types) instead of throwing.
            if (_container is not null && _container.IsRegistered<T>())
                return _container.Resolve<T>();
            else
                return default(T);
        }


        public static string AddinAssemblyLocation()
        {
            // Directory of the loaded assembly. GdalUtils builds its share\proj and share\gdal
            // paths from it.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
