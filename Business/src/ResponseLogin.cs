/*
 * Carries a login answer: the issued token with the user's login and display names.
 */
namespace Business
{
    /// <summary>
    /// 登录应答：TOKEN 与用户名
    /// </summary>
    public class ResponseLogin
    {
        public string TOKEN { get; set; }
        public string UserName { get; set; }
        public string CnUserName { get; set; }
    }
}
