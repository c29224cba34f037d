// A plain stand-in for the host framework's configuration types: only what the environment calls.
namespace CloudStairsFramework.Domain.Configuration
{
    /// <summary>
    /// Settings that the host keeps as XML and hands back to the environment.
    /// </summary>
    public interface IConfigurationBuilder
    {
        void FromXml(string configurationXml);

        string ToXml();
    }

    /// <summary>
    /// A builder of per-document deployment items.
    /// </summary>
    public interface INamedConfigurationBuilder
    {
    }
}
