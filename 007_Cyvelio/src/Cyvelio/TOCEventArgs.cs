/*
 * Carries a table-of-contents event's item and layer ids, event type, checked and expanded flags,
 * and AGS group and curve names to handlers.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio
{
    public class TOCEventArgs : EventArgs
    {
        public string id;
        public string LayerId;

        public TOCEvent EventType { get; set; }

        public bool Checked;
        public bool Expanded;
        public string AGSGroup;
        public string AGSCurve;
        public List<string> AGSGroups;
        public List<string> AGSCurves;

        public TOCEventArgs() { }
    }
}
