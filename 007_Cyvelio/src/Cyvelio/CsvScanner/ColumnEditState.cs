/*
 * Keeps one scanned column's editable type and role for binding, starting from the scanner's
 * column spec. Index and both header names are fixed at construction, while Type and Role raise
 * PropertyChanged only when their value changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Cyvelio.GroundModel.Core.CsvScanner;

namespace Cyvelio.CsvScanner;

/// <summary>
/// One scanned column in the Parse grid: the scanner's <see cref="ColumnSpec"/> with the type and
/// the X/Y/Z role the user may change.
/// </summary>
public sealed class ColumnEditState : INotifyPropertyChanged
{
    private InferredType _type;
    /// <summary>
    /// A new column has no X, Y or Z role until the user assigns one.
    /// </summary>
    private ColumnRole _role = ColumnRole.None;

    public ColumnEditState(ColumnSpec column)
    {
        Index = column.Index;
        RawHeader = column.RawHeader;
        SanitizedFieldName = column.SanitizedFieldName;
        _type = column.Type;
    }

    public int Index { get; }

    public string RawHeader { get; }

    public string SanitizedFieldName { get; }

    public InferredType Type
    {
        get => _type;
        set
        {
            // Setting the same type again returns early and raises no notice.
            if (_type == value) return;
            _type = value;
            OnPropertyChanged();
        }
    }

    public ColumnRole Role
    {
        get => _role;
        set
        {
            if (_role == value) return;
            _role = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, e.g. "Role" from the Role setter.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
