// Stand-in for the AppCenter SDK (Microsoft.AppCenter, its Analytics and Crashes): nothing is sent
// anywhere; each call writes a line through System.Diagnostics.Trace instead.
using System;
using System.Diagnostics;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            Trace.WriteLine("AppCenter: started with " + string.Join(", ", Array.ConvertAll(services, service => service.Name)));
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name)
        {
            Trace.WriteLine("AppCenter: event " + name);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception)
        {
            Trace.WriteLine("AppCenter: error " + exception);
        }

        public static void GenerateTestCrash()
        {
            throw new InvalidOperationException("AppCenter test crash.");
        }
    }
}
