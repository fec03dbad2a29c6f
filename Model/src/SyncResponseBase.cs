namespace Model {
    /// <summary>
    /// The envelope of every sync reply. Data holds the business payload as a string, so the caller
    /// must parse it separately.
    /// </summary>
    public class SyncResponseBase {
        /// <summary>
        /// 接口响应状态：0-失败 1-成功
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// 接口响应信息
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 签名
        /// </summary>
        public string Sign { get; set; }
        /// <summary>
        /// 业务数据
        /// </summary>
        public string Data { get; set; }
    }
}
