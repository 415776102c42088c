using System.Collections.Concurrent;

namespace Cyvelio.Services
{

}
