namespace Model {
    /// <summary>
    /// The envelope of every sync request. FunctionName selects the operation and Data carries that
    /// operation's request as a string.
    /// </summary>
    public class SyncRequestBase {
        /// <summary>
        /// 请求中增加专用参数说明： token：协作系统为每个第三方系统分配唯一的token
        /// </summary>
        public string TOKEN { get; set; }
        /// <summary>
        /// 函数名称
        /// </summary>
        public string FunctionName { get; set; }
        /// <summary>
        /// 签名，签名生成规则见第4章节
        /// </summary>
        public string Sign { get; set; }
        /// <summary>
        /// 请求数据
        /// </summary>
        public string Data { get; set; }
    }
}
