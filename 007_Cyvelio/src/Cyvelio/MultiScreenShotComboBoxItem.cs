/*
 * Represents one entry of a multi-screenshot combo box and gives it value equality, so lists and
 * hash sets match entries by content rather than by reference.
 */
using System;

namespace Cyvelio
{
    public class MultiScreenShotComboBoxItem
    {
        public string MultiScreenShotType { get; set; }
        public string TocItemId { get; set; }
        public string Name { get; set; }
        public long ObjectId { get; set; }
        public override bool Equals(object obj) => Equals(obj as MultiScreenShotComboBoxItem);

        public bool Equals(MultiScreenShotComboBoxItem other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;

            // MultiScreenShotType is left out, so entries differing only in type compare equal and
            // hash alike.
            return TocItemId == other.TocItemId
                && Name == other.Name
                && ObjectId == other.ObjectId;
        }

        public override int GetHashCode() => HashCode.Combine(TocItemId, Name, ObjectId);

        /// <summary>
        /// A null left side equals only a null right side; otherwise Equals decides.
        /// </summary>
        public static bool operator ==(MultiScreenShotComboBoxItem left, MultiScreenShotComboBoxItem right)
            => left is null ? right is null : left.Equals(right);

        public static bool operator !=(MultiScreenShotComboBoxItem left, MultiScreenShotComboBoxItem right)
            => !(left == right);
    }
}
