/*
 * An empty base class whose only member is a parameterless constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyvelio
{
    public class ViewmodelBase
    {
        public ViewmodelBase()
        {
        }
    }
}
