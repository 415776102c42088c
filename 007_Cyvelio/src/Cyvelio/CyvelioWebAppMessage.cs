/*
 * A web app message that carries only its CyvelioWebAppMessageType.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Cyvelio.Common;
using ArcGIS.Core.Geometry;
using System.Windows;

namespace Cyvelio
{
  class CyvelioWebAppMessage
  {
    public CyvelioWebAppMessageType type;
  }
}
