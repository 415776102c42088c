/*
 * Holds five strings that identify an item and gives it value equality: two instances are equal
 * exactly when all five strings match case-sensitively, and hashing uses the same fields.
 */
using System;

namespace Cyvelio
{
    /// <summary>
    /// 規格互換用の簡易アイテムクラス
    /// </summary>
    public class ProInputItem
    {
        public string Name { get; }
        public string LayerUri { get; set; }
        public string MapUri { get; set; }
        public string ItemPath { get; set; }
        public string ItemName { get; set; }

        public ProInputItem(string name, string itemPath, string itemName, string? mapUri = null, string? layerUri = null)
        {
            Name = name;
            ItemPath = itemPath;
            ItemName = itemName;
            // Null map and layer URIs become empty strings, so an item built without them equals
            // one given "" explicitly.
            MapUri = mapUri ?? "";
            LayerUri = layerUri ?? "";
        }

        // 値による等価性判定の実装
        public static bool operator ==(ProInputItem left, ProInputItem right)
        {
            if (ReferenceEquals(left, right)) return true;
            // Reaching here with one null side means unequal, because both null returned true
            // above.
            if (left is null || right is null) return false;

            return left.Name == right.Name &&
                   left.LayerUri == right.LayerUri &&
                   left.MapUri == right.MapUri &&
                   left.ItemPath == right.ItemPath &&
                   left.ItemName == right.ItemName;
        }

        public static bool operator !=(ProInputItem left, ProInputItem right)
        {
            return !(left == right);
        }

        public override bool Equals(object? obj)
        {
            // A non-ProInputItem or null argument yields false.
            return obj is ProInputItem other && this == other;
        }

        public override int GetHashCode()
        {
            // Combines the same five fields the operator compares, so equal items hash alike.
            return HashCode.Combine(Name, LayerUri, MapUri, ItemPath, ItemName);
        }
    }
}
