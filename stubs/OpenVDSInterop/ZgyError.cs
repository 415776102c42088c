// Stand-in for the exception base class ZgyError of the native OpenVDS/ZGY wrapper; the add-in
// derives OpenVDSInternalError from it with `using OpenVDSInterop;`.
namespace OpenVDSInterop;

public class ZgyError : Exception
{
    public ZgyError(string message) : base(message)
    {
    }
}
