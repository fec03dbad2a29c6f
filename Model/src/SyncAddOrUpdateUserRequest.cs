namespace Model {
    /// <summary>
    /// Adds or updates a user by its GUID, under the department named by DeptGUID.
    /// </summary>
    public class SyncAddOrUpdateUserRequest {
        public string GUID { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 用户编号
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 部门guid
        /// </summary>
        public string DeptGUID { get; set; }
        /// <summary>
        /// 邮箱
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// 联系电话
        /// </summary>
        public string Phone { get; set; }
        /// <summary>
        /// 状态  1启用 0停用
        /// </summary>
        public int? Status { get; set; }
    }
}
