/*
 * Carries the name and password submitted to log in.
 */
namespace Model {
	public class LoginRequest {
		public string Name { get; set; } // 用户名
		public string Password { get; set; } // 密码
	}
}
