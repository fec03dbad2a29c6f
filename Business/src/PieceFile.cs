/*
 * Holds one uploaded chunk's sequence number and the path returned for it.
 */
namespace Business
{
    /// <summary>
    /// 分片文件：序号与上传时返回的路径
    /// </summary>
    public class PieceFile
    {
        public int Index { get; set; }
        public string FileName { get; set; }
    }
}
