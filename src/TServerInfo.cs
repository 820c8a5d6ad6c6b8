/*
 * Immutable snapshot of server traffic and uptime, holding sent and received TDataVolume values
 * plus a ulong uptime. Three constructors fill the same fields from separate uint parts,
 * ready-made volumes, or arrays.
 */
namespace VelroZa
{
    public struct TServerInfo
    {
        private TDataVolume mSent;
        private TDataVolume mRecv;
        public TDataVolume VolumeSent { get { return mSent; } }
        public TDataVolume VolumeRecv { get { return mRecv; } }
        private ulong mUptime;
        public ulong Uptime { get { return mUptime; } }
        /// <summary>
        /// Each volume's four parts are passed in B, KB, MB, GB order.
        /// </summary>
        public TServerInfo(uint aSentB, uint aSentKB, uint aSentMB, uint aSentGB, uint aRecvB, uint aRecvKB, uint aRecvMB, uint aRecvGB, ulong aUptime) {
            mSent = new TDataVolume(aSentB, aSentKB, aSentMB, aSentGB);
            mRecv = new TDataVolume(aRecvB, aRecvKB, aRecvMB, aRecvGB);
            mUptime = aUptime;
        }
        public TServerInfo(TDataVolume aSent, TDataVolume aRecv, ulong aUptime) {
            mSent = aSent;
            mRecv = aRecv;
            mUptime = aUptime;
        }
        /// <summary>
        /// Reads indices 0 to 3 of each array, so an array shorter than four throws
        /// IndexOutOfRangeException.
        /// </summary>
        private TServerInfo(uint[] aSent, uint[] aRecv, ulong aUptime) {
            mSent = new TDataVolume(aSent[0], aSent[1], aSent[2], aSent[3]);
            mRecv = new TDataVolume(aRecv[0], aRecv[1], aRecv[2], aRecv[3]);
            mUptime = aUptime;
        }
    }
}
