/*
 * Defines an exception that carries the name of the file whose trash-box deletion failed. The name
 * can be changed after construction, and no message is passed to the base Exception.
 */
using System;

namespace ElriBex.Telbevio.TelbevioDisk.Exceptions
{
    /// <summary>
    /// ごみ箱削除の失敗
    /// </summary>
    public class TrashBoxDeleteException : Exception
    {
        /// <summary>
        /// 削除に失敗したファイル名
        /// </summary>
        protected string file;
        public string File
        {
            get { return file; }
            set { file = value; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="file">削除に失敗したファイル名</param>
        public TrashBoxDeleteException(string file) {
            this.file = file;
        }
    }
}
