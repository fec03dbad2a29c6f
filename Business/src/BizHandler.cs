/*
 * Dispatches /biz/<Name>/<Method>.ashx requests by reflection. The second-to-last path segment
 * selects the class Business.<Name>BIZ in this assembly. The file name without its extension
 * selects that class's public instance method taking a single HttpContext. A new instance of the
 * class then runs that method.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;

namespace Business
{
    /// <summary>
    /// /biz/&lt;Name&gt;/&lt;Method&gt;.ashx 调用 Business.&lt;Name&gt;BIZ 的 public void &lt;Method&gt;(HttpContext)
    /// </summary>
    public class BizHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string[] segments = context.Request.Path.Split('/');
            string name = segments.Length > 2 ? segments[segments.Length - 2] : string.Empty;
            Type type = typeof(BizHandler).Assembly.GetType("Business." + name + "BIZ");
            MethodInfo method = type == null ? null : type.GetMethod(Path.GetFileNameWithoutExtension(context.Request.Path),
                BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(HttpContext) }, null);
            // A missing class, a missing method or a non-void return all give 404; the void check
            // keeps CreateDelegate to Action<HttpContext> from failing.
            if (method == null || method.ReturnType != typeof(void))
            {
                context.Response.StatusCode = 404;
                return;
            }
            Action<HttpContext> action = (Action<HttpContext>)Delegate.CreateDelegate(typeof(Action<HttpContext>), Activator.CreateInstance(type), method);
            action(context);
        }
    }
}
