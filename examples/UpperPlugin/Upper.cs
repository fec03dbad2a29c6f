using IPlugin;

namespace UpperPlugin
{
    /// <summary>
    /// Example plug-in: POST /plugins/UpperPlugin/Upper with STRIN answers STRIN upper-cased.
    /// </summary>
    public class Upper : IExtendPlugin
    {
        public string Execute(string input)
        {
            return (input ?? string.Empty).ToUpperInvariant();
        }
    }
}
