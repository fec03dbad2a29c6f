/*
 * Intercepts every request at its start and routes it by path and method. Requests under
 * /affix/file/ from a visitor with no session user need a valid expire and token pair; signed
 * non-image files are streamed straight back. All other requests get CORS headers, and OPTIONS
 * preflights end at that point. POSTs under /api go to upload handling or the JSON dispatcher, and
 * POSTs under /plugins run a class loaded from a plugin DLL. Other methods look up the last URL
 * segment as a resource code and rewrite matches to the app management page.
 */
using System;
using System.Web;
using System.IO;
using Model;
using Futil;

namespace Business
{
    public class PathInterceptor : IHttpModule
    {
        /// <summary>
        /// Each module instance creates these once and reuses them for every request it handles.
        /// </summary>
        ApiBIZ _ApiBIZ = new ApiBIZ();
        AffixBIZ _AffixBIZ = new AffixBIZ();
        public void Init(HttpApplication context)
        {
            // BeginRequest runs before any handler is chosen, so the routing and rewriting below
            // can still change the outcome.
            context.BeginRequest += new EventHandler(OnBeginRequest);

        }

        /// <summary>
        /// 通用代理入口
        /// </summary>
        private void OnBeginRequest(object sender, EventArgs e)
        {
            HttpApplication hApp = (HttpApplication)sender;
            HttpContext hCurrent = hApp.Context;
            string requestPath = hCurrent.Request.Path;
            string strRet = string.Empty;
            HttpContext context = HttpContext.Current;
            #region 文件请求的拦截

            //如果是文件请求的模块
            if (requestPath.ToLower().StartsWith("/affix/file/"))
            {
                // The signature is checked only when there is no session user; logged-in users
                // skip it.
                if (SessionBIZ.FetchCurrUser() == null)
                {
                    long expire;
                    string token = hCurrent.Request["token"];
                    // A missing or non-numeric expire makes TryParse fail, and the && then skips
                    // ValidateToken.
                    bool isSigned = long.TryParse(hCurrent.Request["expire"], out expire) && TokenHelper.ValidateToken(requestPath, expire, token);
                    if (!isSigned)
                    {
                        hCurrent.Response.Redirect("~/login.html", true);
                        hCurrent.Response.End();
                        return;
                    }

                    // Lower-casing lets extensions such as ".JPG" match too.
                    string lowerPath = requestPath.ToLower();
                    bool isImage = lowerPath.EndsWith(".jpg") || lowerPath.EndsWith(".jpeg")
                        || lowerPath.EndsWith(".png") || lowerPath.EndsWith(".gif") || lowerPath.EndsWith(".bmp");

                    // Signed image requests skip this block and continue to the shared steps
                    // below, as do all file requests from logged-in users.
                    if (!isImage)
                    {
                        string filePath = hCurrent.Server.MapPath(requestPath);
                        if (!File.Exists(filePath))
                        {
                            hCurrent.Response.StatusCode = 404;
                            hCurrent.Response.End();
                            return;
                        }
                        //这里不是显示的点击或签名，可以下载
                        string fileName = Path.GetFileName(filePath);
                        // The file name is URL-encoded before it is handed to the download helper.
                        Result ret = HttpHelper.DownLoadFile(hCurrent.Server.UrlEncode(fileName), filePath);
                        if (!ret.Success)
                        {
                            hCurrent.Response.Write(ret.ErrorString);
                        }
                        // Returning here means the download response gets none of the CORS headers
                        // below.
                        return;
                    }
                }

            }
            #endregion

            hCurrent.Response.AddHeader("Access-Control-Allow-Origin", "*");
            hCurrent.Response.AddHeader("Access-Control-Allow-Methods", "POST,GET,OPTIONS");
            hCurrent.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
            hCurrent.Response.AddHeader("Access-Control-Max-Age", "3600");
            // Preflight requests end here with status 200 and no body.
            if (hCurrent.Request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                hCurrent.Response.StatusCode = 200;
                hCurrent.Response.End();

                return;
            }

            // The comparison is case-sensitive, so only the exact string "POST" enters this
            // branch.
            if (context.Request.RequestType == "POST")
            {
                context.Response.StatusCode = 200;
                #region 请求信息分发API请求分发处理
                if (requestPath.StartsWith("/api"))
                {
                    try
                    {
                        //如果是上传的消息
                        if (requestPath.StartsWith("/api/upload"))
                        {
                            FileURL fileURL;
                            // "/api/uploadok" also starts with "/api/upload", so it has to be
                            // tested inside that branch.
                            if (requestPath.StartsWith("/api/uploadok"))
                            {
                                fileURL = _AffixBIZ.UploadOK(hCurrent);
                            }
                            else
                            {
                                fileURL = _AffixBIZ.Upload(hCurrent);
                            }
                            strRet = JsonHelper.SerializeObject(fileURL);
                        }
                        else
                        {
                            string strJSON = string.Empty;
                            using (StreamReader reader = new StreamReader(hCurrent.Request.InputStream))
                            {
                                strJSON = reader.ReadToEnd();
                            }
                            // The whole request body is read as one string and passed to Dispatch
                            // as JSON.
                            SyncResponseBase rpsBase = _ApiBIZ.Dispatch(strJSON);
                            strRet = JsonHelper.SerializeObject(rpsBase);
                        }

                    }
                    catch (Exception exErr)
                    {
                        // The exception text becomes the body, and the status set to 200 above is
                        // kept.
                        strRet = "异常 " + exErr.ToString();
                    }
                    HttpHelper.ResponseJsonWrite(strRet);

                }
                #endregion
                #region 插件支持
                else if (requestPath.StartsWith("/plugins"))
                {

                    try
                    {
                        // For "/plugins/Demo/Run", Segments is "/", "plugins/", "Demo/", "Run".
                        // That gives ns "Demo", clsName "Run", the DLL "~/plugins/Demo.dll" and
                        // the type "Demo.Run".
                        string ns = hCurrent.Request.Url.Segments[hCurrent.Request.Url.Segments.Length - 2];
                        if (!string.IsNullOrEmpty(ns)) ns = ns.Replace("/", string.Empty);
                        string clsName = hCurrent.Request.Url.Segments[hCurrent.Request.Url.Segments.Length - 1];
                        string dllPath = HttpContext.Current.Server.MapPath("~/plugins/" + ns + ".dll");
                        string STRIN = hCurrent.Request["STRIN"];
                        // Any exception from loading the type, casting it or running Execute is
                        // caught below and written out as text.
                        IPlugin.IExtendPlugin plugin = (IPlugin.IExtendPlugin)ReflectHelper.GetObjectFromDll(dllPath, ns + "." + clsName);
                        strRet = plugin.Execute(STRIN);
                    }
                    catch (Exception exErr)
                    {
                        strRet = "异常 " + exErr.ToString();
                    }
                    HttpHelper.ResponseJsonWrite(strRet);
                }
                #endregion
            }
            else
            {
                //普通WEB入口
                //获取原先的URL
                string segmentsStr = hCurrent.Request.Url.Segments[hCurrent.Request.Url.Segments.Length - 1];
                // For "/crm", the segment is "crm", which is looked up as CODE with RESOURCETYPE
                // 1.
                Org_resource ar = _ApiBIZ._Qy_Dbcontext.Org_resource.Fetch(new Org_resource { RESOURCETYPE = 1, CODE = segmentsStr });
                if (ar != null)
                {
                    //访问准备的页面
                    HttpContext.Current.RewritePath("~/biz/app/manageforapp.aspx?appid=" + ar.ID);
                }
            }
        }

        /// <summary>
        /// There is nothing to release, since the module holds no unmanaged resources.
        /// </summary>
        public void Dispose()
        {
        }


    }
}
