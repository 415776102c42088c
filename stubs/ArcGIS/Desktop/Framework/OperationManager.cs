// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.OperationManager): the undo
// stack of a map; an operation done through it can be undone and redone.
using System.Collections.Generic;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Framework
{
    public sealed class OperationManager
    {
        private readonly Stack<Operation> _undo = new Stack<Operation>();

        internal OperationManager()
        {
        }

        /// <summary>Does the operation; when it succeeds it goes on the undo stack.</summary>
        public Task<bool> DoAsync(Operation operation)
        {
            bool done = operation.DoInternal();
            if (done)
            {
                lock (_undo)
                    _undo.Push(operation);
            }
            return Task.FromResult(done);
        }
    }
}
