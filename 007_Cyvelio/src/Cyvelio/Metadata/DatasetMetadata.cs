/*
 * Metadata records attached to datasets: an abstract base holds a type label, a free-form field
 * bag and two display strings, and the raster, seismic, feature class and generic records fill
 * them in. The first three derive a vertical domain from their stored Z unit and show that domain
 * and the unit's short form as display text.
 */
using System;
using Cyvelio.Utils;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Cyvelio.Metadata
{
    public abstract class DatasetMetadata
    {
        public abstract string DatasetType { get; }

        /// <summary>
        /// Values of any type; after a JSON round trip they come back as JsonElement, which is why
        /// readers such as GetDouble accept both forms.
        /// </summary>
        public Dictionary<string, object> CustomFields { get; set; }

        /// <summary>
        /// Display properties are computed from other state, so they are left out of JSON and never
        /// read back.
        /// </summary>
        [JsonIgnore]
        public virtual string DomainDisplay => null;

        [JsonIgnore]
        public virtual string UnitDisplay => null;
    }

    /// <summary>
    /// Marker attribute for properties; it carries no data of its own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MetadataReadOnlyAttribute : Attribute
    {
    }

    /// <summary>
    /// The record for a dataset no extractor handles; it is registered as a derived JSON type, so
    /// it reads back as itself rather than as the abstract base.
    /// </summary>
    public class GenericMetadata : DatasetMetadata
    {
        public override string DatasetType => "Generic";
    }

    [CLSCompliant(false)]
    public class RasterMetadata : DatasetMetadata
    {
        public ZUnit Unit { get; set; }

        [JsonIgnore]
        public UnitDimension VerticalDomain => Unit.ToDomain();

        public override string DatasetType => "Raster";

        public override string DomainDisplay => VerticalDomain.GetDescription();

        public override string UnitDisplay => Unit.GetShortDisplay();
    }

    [CLSCompliant(false)]
    public class SeismicMetadata : DatasetMetadata
    {
        public ZUnit Unit { get; set; }

        [JsonIgnore]
        public UnitDimension VerticalDomain => Unit.ToDomain();

        public override string DatasetType => "Seismic";

        public override string DomainDisplay => VerticalDomain.GetDescription();

        public override string UnitDisplay => Unit.GetShortDisplay();
    }

    [CLSCompliant(false)]
    public class GenericFeatureClassMetadata : DatasetMetadata
    {
        public bool HasZ { get; set; }

        [JsonIgnore]
        public UnitDimension VerticalDomain => this.ZUnit.ToDomain();

        public ZUnit ZUnit { get; set; }

        public override string DatasetType => "Feature Class";

        public override string DomainDisplay => VerticalDomain.GetDescription();

        /// <summary>
        /// Without Z values no unit text is shown, while DomainDisplay is still computed from
        /// whatever ZUnit holds, by default the enum's default value.
        /// </summary>
        public override string UnitDisplay => HasZ ? this.ZUnit.GetShortDisplay() : null;
    }
}
