// Replacement for cs_net_lib, the maker's helper library, which no registry serves: localization.
// No translation is loaded here, so a text comes back as it is.
namespace cs_net_lib
{
    public class CSLocalization
    {
        public string GetText(string text)
        {
            return text;
        }
    }
}
