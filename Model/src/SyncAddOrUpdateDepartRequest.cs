namespace Model {
    /// <summary>
    /// Adds or updates a department by its GUID. PDeptGUID places it under a parent department.
    /// </summary>
    public class SyncAddOrUpdateDepartRequest {
        /// <summary>
        /// 部门guid
        /// </summary>
        public string DeptGUID { get; set; }
        /// <summary>
        /// 部门名称
        /// </summary>
        public string DeptName { get; set; }
        /// <summary>
        /// 部门编码
        /// </summary>
        public string DeptCode { get; set; }
        /// <summary>
        /// 父部门guid
        /// </summary>
        public string PDeptGUID { get; set; }
        /// <summary>
        /// 部门状态 1启用 0停用
        /// </summary>
        public int? Status { get; set; }
    }
}
