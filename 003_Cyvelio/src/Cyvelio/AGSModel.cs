/*
 * Declares a class that holds no state and has only a parameterless constructor.
 */
using Microsoft.Extensions.Logging;

namespace Cyvelio {
  public class AGSModel {

    public AGSModel() {
    }

   
  }
}
