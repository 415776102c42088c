/*
 * Names two ways to update seismic URLs: move them to a target folder or replace text in them.
 */
namespace Cyvelio;

public enum SeismicUrlUpdateMode
{
    TargetFolder,
    ReplaceText
}
