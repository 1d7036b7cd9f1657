// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices, which is not served here. The Windows
// service control manager is a host program that this project does not rebuild: RunAsService runs
// the web host in the foreground until it stops, as host.Run() does.
namespace Microsoft.AspNetCore.Hosting
{
    public static class WebHostWindowsServiceExtensions
    {
        public static void RunAsService(this IWebHost host)
        {
            host.Run();
        }
    }
}
