/*
 * Holds two rows, each tagged with its file name, reported together under one group name and row
 * kind.
 */
namespace Cyvelio;

public sealed record SchemaConflict(
    string GroupName,
    SchemaRowKind RowKind,
    string FileA,
    string RowA,
    string FileB,
    string RowB);
