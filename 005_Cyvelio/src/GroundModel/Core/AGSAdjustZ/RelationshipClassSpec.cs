/*
 * Holds a relationship class name, its origin and destination names, and each side's key field.
 */
namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

public sealed record RelationshipClassSpec(
    string Name,
    string OriginFcName,
    string DestinationFcName,
    string OriginKeyField,
    string DestinationKeyField);
