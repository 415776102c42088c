// Stand-in for the Dorsavia licensing SDK's SystemDefaultBrowser: opens a page in the user's
// default browser.
using System.Diagnostics;

namespace Dorsavia.Core.Auth;

public class SystemDefaultBrowser : IBrowser
{
    public void OpenUrl(Uri url)
    {
        using var process = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }
}
