// Stand-in for the error codes of the Capture client library (SocketMobile.Capture); see CaptureHelper.cs.
namespace SocketMobile.Capture
{
    public static class SktErrors
    {
        public const long ESKT_NOERROR = 0;
        public const long ESKT_PENDING = -4;
        public const long ESKT_INVALIDPARAMETER = -18;
        public const long ESKT_UNABLEINITIALIZE = -24;
        public const long ESKT_INVALIDHANDLE = -26;
        public const long ESKT_FILENOTFOUND = -31;
        public const long ESKT_NOTHINGTOLISTEN = -47;

        public static bool SKTSUCCESS(long result)
        {
            return result >= 0;
        }
    }
}
