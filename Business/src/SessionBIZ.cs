/*
 * Resolves the user behind the current request. The value of the bralevan_cookie cookie is looked
 * up as an Org_UserToken row, and that row's USERID loads the Org_user. A caller can ask for
 * anonymous requests to be sent to the login page.
 */
using System.Web;
using Futil;
using Model;

namespace Business
{
    /// <summary>
    /// 当前用户：cookie bralevan_cookie 里的 TOKEN 对应的用户
    /// </summary>
    public class SessionBIZ
    {
        public static Org_user FetchCurrUser()
        {
            // Never redirects; returns null when no user resolves.
            return FetchCurrUser(false);
        }

        /// <summary>
        /// redirectIfNone 为 true 时，未登录的请求转到登录页并结束
        /// </summary>
        public static Org_user FetchCurrUser(bool redirectIfNone)
        {
            HttpContext context = HttpContext.Current;
            HttpCookie cookie = context.Request.Cookies["bralevan_cookie"];
            Org_user user = null;
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                Elvirix_Dbcontext dbcontext = new Elvirix_Dbcontext("fyydbconn");
                Org_UserToken token = dbcontext.Org_UserToken.Fetch(new Org_UserToken { TOKEN = cookie.Value });
                if (token != null)
                {
                    user = dbcontext.Org_user.Fetch(token.USERID.ToInt());
                }
            }
            if (user == null && redirectIfNone)
            {
                // The true argument ends the response, so the caller's code after this call does
                // not run for anonymous requests.
                context.Response.Redirect("~/login.html", true);
            }
            return user;
        }
    }
}
