// Stand-in for the Dokan library (Windows file-system driver): the state of one open handle.
using System.Threading;

namespace Dokan
{
    public class DokanFileInfo
    {
        private static long lastInfoId = 0;

        public object Context;
        public bool IsDirectory;
        public bool DeleteOnClose;
        public uint ProcessId;
        public ulong InfoId;

        public DokanFileInfo(uint processId)
        {
            ProcessId = processId;
            InfoId = (ulong)Interlocked.Increment(ref lastInfoId);
        }
    }
}
