/*
 * A table-of-contents item for a single feature. It takes the content item's object ID, or 0 when
 * none is set, and reports IsFeature as true.
 */
using Cyvelio.Common;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Cyvelio {
  class FeatureItem : TocItemCommon {
    public long ObjectId;
    public FeatureItem(TOCViewModel model, WPFContentItem item) : base(model, item) {
      ObjectId = item.ObjectId.GetValueOrDefault();
    }

    public override bool IsFeature {
      get {
        return true;
      }
     }
  }
}
