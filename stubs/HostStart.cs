// Stand-in for the MES host's start (the host itself is not to be had here): the shortest host that runs this engine.
// Usage: dotnet run --project src -- <root folder>
using System.Text;
using System.Threading;

namespace com.rallarex.working
{
    public static class HostStart
    {
        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // GB2312, built into the .NET Framework host
            new AppEngine().Start(args);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
