/*
 * Checks an OpenVDS wrapper handle and turns a bad handle into an OpenVDS exception.
 */
using ArcGIS.Desktop.Framework.Dialogs;
using Autofac;
using Cyvelio.GroundModel.Core;
using Cyvelio.GroundModel.Core.Models;
using OpenVDSInterop;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using Boolean = System.Boolean;

namespace Cyvelio.OpenVds
{
    public class Tools
    {
        /// <summary>
        /// An invalid wrapper throws with the wrapper's own error text; a null wrapper throws with
        /// Unexpected file format.
        /// </summary>
        internal static void checkHandle(OpenVDSWrapper wrapper)
        {
            if (wrapper != null && wrapper.IsInvalid())
            {
                string msg = wrapper.GetError();
                throw OpenVDSError.MakeException("OpenVDSInternalError", msg);
            }
            else if (wrapper == null || wrapper.IsInvalid())
            {
                throw OpenVDSError.MakeException("OpenVDSInternalError", "Unexpected file format.");
            }
        }
    }
}
