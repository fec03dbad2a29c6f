// Stand-in for the maker's IPlugin library, which cannot be had: the plug-in contract that
// PathInterceptor loads from web/plugins/<ns>.dll.
namespace IPlugin
{
    public interface IExtendPlugin
    {
        string Execute(string input);
    }
}
