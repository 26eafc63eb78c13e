/*
 * Holds one provider name in a settable property and nothing more.
 */
namespace Shared
{
    public class ProviderInfo
    {
        public string Name { get; set; }
    }
}
