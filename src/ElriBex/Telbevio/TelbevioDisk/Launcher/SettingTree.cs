/*
 * Holds two small helpers. ProgressCounter compares bytes sent against a total and counts updates
 * that report no change. SettingNode is a tree node that carries a source file path, which its
 * Clone keeps.
 */
using System.Windows.Forms;

namespace ElriBex.Telbevio.TelbevioDisk.Launcher
{
    public class ProgressCounter
    {
        private long currentsentsize = 0;
        private long prevsentsize = 0;
        private long totalbytes = 0;
        private int sleeptimes = 0;
        public long TotalBytes
        {
            get
            {
                return this.totalbytes;
            }
        }

        /// <summary>
        /// Returns true only when past strictly more than a fifth. With 1000 total bytes, 200 gives
        /// false and 201 gives true. Before SetTotalBytes is called, any positive amount gives
        /// true.
        /// </summary>
        public bool Is20PercentProgressed()
        {
            if (currentsentsize > totalbytes / 5)
                return true;
            return false;
        }

        public void SetTotalBytes(long totalbytes)
        {
            this.totalbytes = totalbytes;
        }

        /// <summary>
        /// Each call that repeats the previous amount increments sleeptimes, so it counts stalled
        /// updates.
        /// </summary>
        public void Update(long sendByte)
        {
            this.currentsentsize = sendByte;
            if (this.currentsentsize != this.prevsentsize)
            {
                this.prevsentsize = this.currentsentsize;
                return;
            }
            ++this.sleeptimes;
        }
    }

    /// <summary>
    /// A derived TreeNode class with special data.
    /// </summary>
    public class SettingNode : TreeNode
    {
        public SettingNode() { }
        public SettingNode(string text) : base(text) { }

        private string srcFile = null;
        public string SrcFile
        {
            get { return this.srcFile; }
            set { this.srcFile = value; }
        }

        public override object Clone()
        {
            // base.Clone copies the TreeNode state but not this subclass's field, so srcFile has
            // to be copied here.
            SettingNode cpnode = (SettingNode)base.Clone();
            cpnode.srcFile = this.SrcFile;

            return cpnode;
        }
    }
}
