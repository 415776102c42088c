/*
 * Fluent builder that fills one SegyToVdsRunOptions instance: each With method sets one property
 * and returns the same builder so calls can be chained, and Build checks that an output was given
 * before handing the options over. Properties never set keep the defaults declared on
 * SegyToVdsRunOptions, such as eight LOD levels and "none" compression.
 */
using System;

namespace Cyvelio
{

    public class SegyToVdsRunOptionsBuilder
    {
        /// <summary>
        /// Build returns this same object rather than a copy, so With calls made after Build still
        /// change options already handed out, and a second Build returns the identical instance.
        /// </summary>
        private readonly SegyToVdsRunOptions _options = new();

        /// <summary>
        /// Because the parameter is params, calling this with no arguments stores an empty array,
        /// which SegyToVds.Run rejects since it needs exactly one input.
        /// </summary>
        public SegyToVdsRunOptionsBuilder WithInputFiles(params string[] inputFiles)
        {
            _options.InputFiles = inputFiles;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithOutput(string output)
        {
            _options.Output = output;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithIs2D(bool is2D)
        {
            _options.Is2D = is2D;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithHeaderFields(params string[] headerFields)
        {
            _options.HeaderFields = headerFields;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithLodLevels(int lodLevels)
        {
            _options.LodLevels = lodLevels;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithCompressionMethod(string compressionMethod)
        {
            _options.CompressionMethod = compressionMethod;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithIgnoreWarnings(bool ignoreWarnings)
        {
            _options.IgnoreWarnings = ignoreWarnings;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithScale(double scale)
        {
            _options.Scale = scale;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithDelayRecTimeScale(double delayRecTimeScale)
        {
            _options.DelayRecTimeScale = delayRecTimeScale;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithPrestack(bool prestack)
        {
            _options.Prestack = prestack;
            return this;
        }

        /// <summary>
        /// Sets only the output-side connection; the input's connection is set separately through
        /// WithInputConnection.
        /// </summary>
        public SegyToVdsRunOptionsBuilder WithConnectionString(string connectionString)
        {
            _options.ConnectionString = connectionString;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithPrimaryKey(string primaryKey)
        {
            _options.PrimaryKey = primaryKey;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithSampleUnit(string sampleUnit)
        {
            _options.SampleUnit = sampleUnit;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithInputConnection(string inputConnection)
        {
            _options.InputConnection = inputConnection;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithIs2DIndexAxis(bool is2DIndexAxis)
        {
            _options.Is2DIndexAxis = is2DIndexAxis;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithCrsWkt(string crsWkt)
        {
            _options.CrsWkt = crsWkt;
            return this;
        }

        public SegyToVdsRunOptionsBuilder WithConvertFromSecsOfArc(bool convert)
        {
            _options.ConvertFromSecsOfArc = convert;
            return this;
        }

        public SegyToVdsRunOptions Build()
        {
            // Null, empty and whitespace-only outputs throw here. No other property is checked, so
            // a missing input only shows up when the options are run.
            if (string.IsNullOrWhiteSpace(_options.Output))
            {
                throw new InvalidOperationException("Output is required.");
            }
            return _options;
        }
    }
}
